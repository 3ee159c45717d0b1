using System.Collections;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Reflection;
using System.Xml;
using CECommon.Interfaces;

namespace CECommon.Structures;

/// <summary>Loads the parts exported as T by the assemblies (*.dll) of a folder (MEF).</summary>
public class GenericMEFPluginLoader<T>
{
    public GenericMEFPluginLoader(string path)
    {
        Plugins = new List<T>();
        if (!Directory.Exists(path))
        {
            return;
        }
        using var catalog = new DirectoryCatalog(path);
        using var container = new CompositionContainer(catalog);
        container.ComposeParts(this);
    }

    [ImportMany]
    public IEnumerable<T> Plugins { get; set; }
}

/// <summary>Loads the compiled user scripts of a project into the application domain.</summary>
public class ScriptAssemblyLoader
{
    /// <summary>Loads every assembly in folder whose file name holds the project id; a missing folder loads nothing.</summary>
    public void LoadScriptAssemblies(string folder, Guid projectId)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }
        var loaded = AppDomain.CurrentDomain.GetAssemblies().Where(p => !p.IsDynamic && !string.IsNullOrEmpty(p.Location)).Select(p => p.Location).ToList();
        foreach (var file in Directory.GetFiles(folder, "*.dll").Where(p => Path.GetFileName(p).Contains(projectId.ToString(), StringComparison.OrdinalIgnoreCase)))
        {
            if (!loaded.Contains(Path.GetFullPath(file), StringComparer.OrdinalIgnoreCase))
            {
                Assembly.LoadFrom(file);
            }
        }
    }
}

/// <summary>Shared load, save and XML logic of the settings item collections.</summary>
public static class BaseItemsCollection
{
    /// <summary>The item with the id, or null.</summary>
    public static ISettingsObject LoadSettings(Guid id, List<ISettingsObject> items)
    {
        return items.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>
    /// Puts item into itemsList in place of the item with its id, else at the end; saved as new,
    /// it gets a new id and is added. Returns the item's id.
    /// </summary>
    public static Guid SaveSettings<T>(ISettingsObject item, bool bSaveAsNew, IList itemsList) where T : ISettingsObject
    {
        var existing = bSaveAsNew ? null : itemsList.OfType<ISettingsObject>().FirstOrDefault(p => p.Id == item.Id);
        if (existing != null)
        {
            itemsList[itemsList.IndexOf(existing)] = (T)item;
            return item.Id;
        }
        if (bSaveAsNew)
        {
            item.Id = Guid.NewGuid();
        }
        itemsList.Add((T)item);
        return item.Id;
    }

    /// <summary>
    /// Writes each list property (except those named "All…") as an element under xnNodeItems
    /// holding the elements of its items.
    /// </summary>
    public static XmlDocument SaveToXml(XmlDocument xml, XmlNode xnNodeItems, PropertyInfo[] properties)
    {
        foreach (var property in properties.Where(p => !p.Name.StartsWith("All")))
        {
            if (property.GetValue(null) is not IEnumerable items)
            {
                continue;
            }
            var xnCol = xml.CreateElement(property.Name);
            foreach (ISettingsObject item in items)
            {
                var xe = item.SaveToXml(xml);
                if (!xe.HasAttribute("AssemblyQualifiedName"))
                {
                    xe.SetAttribute("AssemblyQualifiedName", item.GetType().AssemblyQualifiedName);
                }
                xnCol.AppendChild(xe);
            }
            xnNodeItems.AppendChild(xnCol);
        }
        return xml;
    }
}
