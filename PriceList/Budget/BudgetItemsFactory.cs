/*
 * Turns a budget-item XML node into a loaded BudgetItem. The node's type attribute picks one of
 * five subclasses, and the new item then fills itself through LoadFromXml from that node and the
 * desired instance. A single factory is shared through Factory.
 */
using System;
using System.Xml.XPath;

namespace PriceList.Budget
{
	public class BudgetItemsFactory
	{
		private static BudgetItemsFactory _instance;
		private static readonly object _instanceLock = new object();

		/// <summary>
		/// Singleton implementation
		/// </summary>
		public static BudgetItemsFactory Factory
		{
			get
			{
				// The lock makes concurrent first calls create just one factory.
				lock (_instanceLock)
				{
					if (_instance == null)
					{
						_instance = new BudgetItemsFactory();
					}
				}

				return _instance;
			}
		}

		public BudgetItem CreateItem(XPathNavigator navigator, Instance desired)
		{
			var type = navigator.GetAttribute("type", string.Empty);

			BudgetItem item = null;

			switch (type)
			{
				case "NetworkTrafficIn":
					item = new NetTrafficInBudgetItem();
					break;
				case "NetworkTrafficOut":
					item = new NetTrafficOutBudgetItem();
					break;
				case "Storage":
					item = new StorageBudgetItem();
					break;
				case "Transactions":
					item = new TransactionsBudgetItem();
					break;
				case "System":
					item = new OperatingSystemBudgetItem();
					break;
			}

			// An unknown type attribute, or an absent one (GetAttribute then returns an empty
			// string), leaves item null.
			if (item == null)
				throw new NotSupportedException("BudgetItem type " + type + " not supported.");

			item.LoadFromXml(navigator, desired);

			return item;
		}
	}
}
