/*
 * Keeps the loaded account groups in one static list shared across the process, and loads, saves,
 * validates and merges them. Saving and single-item loading are passed to BaseItemsCollection. XML
 * loading and ClearCollections find the list by reflection over public static properties whose
 * names do not start with All, which here is AccountGroups. AddItemGlobal uses DuplicatedItems to
 * remember remapped ids, so importing the same group again reuses one entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using System.Xml;

namespace CEImport.Settings
{
	[Serializable()]
	public class AccountGroupsCollection
	{
		/// <summary>
		/// Shared by all callers and cleared in place by LoadFromXml and ClearCollections, so
		/// references to it stay valid.
		/// </summary>
		public static List<AccountGroup> AccountGroups { get; } = new List<AccountGroup>();

		public static ISettingsObject LoadSettings(Guid id, List<ISettingsObject> items)
		{
			return BaseItemsCollection.LoadSettings(id, items);
		}

		public static Guid SaveSettings(ISettingsObject item, bool bSaveAsNew, IList itemsList)
		{
			return BaseItemsCollection.SaveSettings<AccountGroup>(item, bSaveAsNew, itemsList);
		}

		public static AccountGroup LoadSettingsCopy(Guid id, List<AccountGroup> items)
		{
			// First throws when no group has the id; the found item is passed to
			// ObjectCopier.Clone before being returned.
			return ObjectCopier.Clone(items.First(a => a.Id == id));
		}

		public static XmlDocument SaveToXml(XmlDocument xml, XmlNode xnNodeItems)
		{
			Type type = typeof(AccountGroupsCollection);
			System.Reflection.PropertyInfo[] properties = type.GetProperties(
				//Attributes is static
				System.Reflection.BindingFlags.Static |
				//Only public properties
				System.Reflection.BindingFlags.Public);

			return BaseItemsCollection.SaveToXml(xml, xnNodeItems, properties);
		}
		public static void LoadFromXml(XmlNode xnMain, bool isExternalProject, Guid projectId, bool optional)
		{
			// Only the first call creates the id map; later calls keep it.
			InitializeEvents();
			Type type = typeof(AccountGroupsCollection);
			System.Reflection.PropertyInfo[] properties = type.GetProperties(
				//Attributes is static
				System.Reflection.BindingFlags.Static |
				//Only public properties
				System.Reflection.BindingFlags.Public);

			string typeCollection = "AccountGroups";
			foreach (System.Reflection.PropertyInfo prop in properties.Where(p => !p.Name.StartsWith("All")))
			{
				bool valueSet = false;
				List<AccountGroup> colItems = prop.GetValue(null, null) as List<AccountGroup>;
				// A normal project replaces the list; an external project adds its groups to those
				// already loaded.
				if (!isExternalProject)
				{
					colItems.Clear();
				}
				// Expects AccountGroups/AccountGroups under the main node; if that node is absent
				// the list stays as cleared and no default group is added.
				XmlNode xnCol = xnMain.SelectSingleNode(String.Format("{0}/{1}", typeCollection, prop.Name));
				if (xnCol != null)
				{

					Type typeItem;
					if (xnCol.ChildNodes.Count > 0)
					{
						// The item type comes from the first child's AssemblyQualifiedName
						// attribute, or from its element name when it has no attributes; only
						// children named with that type's full name are read.
						if (xnCol.FirstChild.Attributes.Count > 0)
						{
							typeItem = System.Type.GetType(xnCol.FirstChild.Attributes["AssemblyQualifiedName"].Value);
						}
						else
						{
							typeItem = System.Type.GetType(xnCol.FirstChild.Name);
						}
						if (typeItem != null)
						{
							valueSet = true;
							foreach (XmlNode xnProfile in xnMain.SelectNodes(String.Format("{0}/{1}/{2}", typeCollection, prop.Name, typeItem.FullName)))
							{
								AccountGroup item = (AccountGroup)Activator.CreateInstance(typeItem);
								item.ProjectId = projectId;
								// Groups whose id is already in the list are skipped, so an
								// external project cannot replace a loaded group.
								if (!colItems.Any(p => p.Id.Equals(item.LoadFromXml(xnProfile, optional).Id)))
								{
									colItems.Add((AccountGroup)item.LoadFromXml(xnProfile, optional));
								}
							}
						}
					}
					// A resolved item type that yields no groups counts as a broken load and
					// throws.
					if (colItems.Any() == false && valueSet == true)
					{
						throw new Exception(typeCollection + " list was not filled correctly");
					}
					if (!isExternalProject)
					{
						if (Global.ExecutingAssembly == ExecutingAssembly.CEConfiguration)
						{
							// In the configuration program, a <Default> group with id new Guid()
							// is put first unless one is already there.
							if (!AccountGroups.Any(p => p.Id == new Guid()))
							{
								AccountGroups.Insert(0,
									new AccountGroup()
									{
										Id = new Guid(),
										ProjectId = projectId,
										Name = "<Default>",
									});
							}
						}
					}
				}
			}
		}

		public static List<ValidateResult> ValidateAllItems()
		{
			List<ValidateResult> results = new List<ValidateResult>();
			// Every group id plus the loaded configuration id goes to each item's Validate, and
			// each result is tagged with the group's id, type name and name.
			List<Guid> ids = AccountGroups.Select(p => p.Id).ToList();
			ids.Add(Global.LoadedConfigId);
			foreach (AccountGroup item in AccountGroups)
			{
				foreach (var res in item.Validate(ids))
				{
					res.ObjectId = item.Id;
					res.ObjectTypeString = item.GetType().Name;
					res.ObjectName = item.Name;
					res.ObjectType = ValidateResult.ObjectTypes.LocationVariant;
					results.Add(res);
				}
			}
			return results;
		}

		/// <summary>
		/// Get the account group based on the given id
		/// </summary>
		/// <param name="locId">Account group Guid</param>
		/// <returns></returns>
		public static AccountGroup GetItem(Guid locId)
		{
			return AccountGroups.FirstOrDefault(p => p.Id.Equals(locId));
		}

		/// <summary>
		/// Forgets earlier id mappings, so the next AddItemGlobal checks only the list.
		/// </summary>
		public static void ResetDuplicatedItems()
		{
			DuplicatedItems.Clear();
		}

		/// <summary>
		/// DuplicatedItems maps an incoming id to the id actually stored. An item already mapped,
		/// by either id, just takes the stored id and is not added again; a new id is added and
		/// mapped to itself.
		/// </summary>
		public static void AddItemGlobal(AccountGroup item, bool duplicateIfExists)
		{
			if (item == null)
			{
				return;
			}
			var existing = DuplicatedItems.Where(p => p.Key.Equals(item.Id) || p.Value.Equals(item.Id));
			if (existing.Count() > 0)
			{
				item.Id = existing.First().Value;
				return;
			}
			var list = AccountGroups;
			if (list.Any(p => p.Id.Equals(item.Id)))
			{
				// A clash with an unmapped id is resolved only when duplicateIfExists is true;
				// otherwise the item is not added.
				if (duplicateIfExists)
				{
					//this is very unlikely to happen, but just in case..
					Guid oldId = item.Id;
					int duplicatesFound = 1;
					string newName = item.Name;
					// Example: Sales, with Sales and Sales1 present, becomes Sales2 (compared
					// ignoring case), then gets a new Guid and its old id is mapped to it.
					while (list.Any(p => p.Name.ToLower().Equals(newName.ToLower())))
					{
						newName = item.Name + duplicatesFound++;
					}
					item.Name = newName;
					item.Id = Guid.NewGuid();
					list.Add(item);
					DuplicatedItems.Add(new KeyValuePair<Guid, Guid>(oldId, item.Id));
				}
			}
			else
			{
				list.Add(item);
				DuplicatedItems.Add(new KeyValuePair<Guid, Guid>(item.Id, item.Id));
			}

		}

		public static void ReplaceItemGlobal(AccountGroup item)
		{
			if (item == null)
			{
				return;
			}
			var list = AccountGroups;

			// The replacement is appended at the end, so list order can change.
			list.RemoveAll(p => p.Id.Equals(item.Id));
			list.Add(item);
		}
		private static bool eventsInitialized = false;

		public static void InitializeEvents()
		{
			if (eventsInitialized)
			{
				return;
			}
			eventsInitialized = true;
			DuplicatedItems = new List<KeyValuePair<Guid, Guid>>();
		}
		public static void ClearCollections()
		{
			Type type = typeof(AccountGroupsCollection);
			System.Reflection.PropertyInfo[] properties = type.GetProperties(
				//Attributes is static
				System.Reflection.BindingFlags.Static |
				//Only public properties
				System.Reflection.BindingFlags.Public);

			foreach (var prop in properties.Where(p => !p.Name.StartsWith("All")))
			{
				List<AccountGroup> colItems = prop.GetValue(null, null) as List<AccountGroup>;
				colItems.Clear();
			}
		}
		private static List<KeyValuePair<Guid, Guid>> DuplicatedItems = new List<KeyValuePair<Guid, Guid>>();
	}
}
