/*
 * Reads an XML dump of a Windows Installer database from vs.xml and rebuilds its directories,
 * features, components, files and registry values as linked objects. Tables appear there as table
 * elements with row and td children. Main must load directories and features before components,
 * and components before files and registry entries, because each reader resolves ids through the
 * dictionaries built earlier and throws on an unknown id. It then picks the components of
 * TeamExplorer_enu that belong to no other feature, plus shared ones carrying a TeamFoundation
 * file. It lists which of their files and registry values are already absent, and deletes the ones
 * present.
 */
using System.IO;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;

namespace TFSremover {
  static class Program {
    [DebuggerDisplay("{Id}")]
    class Feature {
      /// <summary>
      /// Stays Guid.Empty unless a FeatureExtensionData row names this feature.
      /// </summary>
      public Guid Guid;
      public string Id;
      public string Title;
      public string Description;
      /// <summary>
      /// Null for a top-level feature, whose row has an empty parent column.
      /// </summary>
      public Feature Parent;
      public List<Component> Components = new List<Component>();
    }

    [DebuggerDisplay("{FullPath}")]
    class Directory {
      public string Id;
      public string Name;
      public Directory Parent;

      /// <summary>
      /// Built by walking Parent links up to the root, whose path is just its own name. A directory
      /// directly under SourceDir with one of four known names becomes the matching special folder
      /// of this machine. For example, Foo under Program Files under SourceDir yields the machine's
      /// Program Files folder followed by \Foo. A directory under SourceDir with any other name
      /// keeps SourceDir as a literal prefix.
      /// </summary>
      public string FullPath {
        get {
          if (Parent == null) {
            return Name;
          }

          var parent = Parent.FullPath;
          if (parent == "SourceDir") {
            switch (Name) {
              case "Program Files":
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

              case "Program Files (x86)":
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

              case "CommonAppData":
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

              case "Win":
                return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            }
          }

          // Reached for any directory not mapped above, so its path is built on whatever its
          // parent returned, mapped or not.
          return parent + "\\" + Name;
        }
      }
    }

    [DebuggerDisplay("{Id}")]
    class Component {
      public string Id;
      public Guid Guid;
      public Directory Directory;
      /// <summary>
      /// Filled from FeatureComponents, so its count tells whether other features share this
      /// component.
      /// </summary>
      public List<Feature> Features = new List<Feature>();
      public List<File> Files = new List<File>();
      public List<RegistryEntry> RegistryEntries = new List<RegistryEntry>();
    }

    [DebuggerDisplay("{FullPath}")]
    class File {
      public Component Component;
      public string Id;
      public string Name;

      public string FullPath {
        // Depends on Component and its Directory being set, which ReadComponents and ReadFiles do
        // before any file is used.
        get { return Component.Directory.FullPath + "\\" + Name; }
      }

      public bool Exists() {
        return System.IO.File.Exists(FullPath);
      }

      public void Delete() {
        System.IO.File.Delete(FullPath);
      }
    }

    [DebuggerDisplay("{FullPath}")]
    class RegistryEntry {
      public Component Component;
      public string Id;
      public string Key;
      public string Name;
      public string Value;
      /// <summary>
      /// Windows Installer root code: 0, 2 and 3 select classes root, local machine and users; any
      /// other number falls back to current user.
      /// </summary>
      public int Root;

      public bool Exists() {
        // Opens the key read-only and counts the entry as present only when both the key and the
        // named value exist. A null or empty Name checks the default value.
        using (var k = GetRootKey().OpenSubKey(Key)) {
          return k != null && k.GetValue(Name) != null;
        }
      }

      /// <summary>
      /// Must use the same Root mapping as FullPath, so that the path written to entries.txt names
      /// the key that Exists opened.
      /// </summary>
      RegistryKey GetRootKey() {
        RegistryKey root = Registry.CurrentUser;
        switch (Root) {
          case 0:
            root = Registry.ClassesRoot;
            break;
              
          case 2:
            root = Registry.LocalMachine;
            break;
              
          case 3:
            root = Registry.Users;
            break;
        }

        return root;
      }

      public string FullPath {
        get {
          switch (Root) {
            case 0:
              return "HKEY_CLASSES_ROOT\\" + Key;

            case 2:
              return "HKEY_LOCAL_MACHINE\\" + Key;

            case 3:
              return "HKEY_USERS\\" + Key;

            default:
              return "HKEY_CURRENT_USER\\" + Key;
          }
        }
      }

      public void Delete() {
        // An entry with no value name stands for the key's default value, the one Exists checks, so
        // only that value is removed and the key's other values and subkeys stay.
        if (string.IsNullOrEmpty(Name)) {
          using (var k = GetRootKey().OpenSubKey(Key, writable: true)) {
            k?.DeleteValue("", throwOnMissingValue: false);
          }
          return;
        }

        using (var k = GetRootKey().OpenSubKey(Key, writable: true)) {
          if (k == null) {
            return;
          }

          // Throws if the value is missing, so this relies on Main deleting only entries whose
          // Exists check returned true.
          k.DeleteValue(Name);
        }
      }
    }

    static void Main(string[] args) {
      var msi = XElement.Load("vs.xml");

      var directories = ReadDirectories(msi);
      var features = ReadFeatures(msi);
      var components = ReadComponents(msi, features, directories);
      ReadFiles(msi, components);
      ReadRegistryEntries(msi, components);

      // Throws if the database has no feature with this id.
      var team = features["TeamExplorer_enu"];

      // Every component here belongs to TeamExplorer_enu, so a count of one means no other feature
      // uses it.
      var selectedComponents = team.Components.Where(c => c.Features.Count == 1).ToList();
      var sharedComponents = team.Components.Where(c => c.Features.Count > 1).ToList();

      // A shared component is added when any of its file names contains TeamFoundation in any
      // letter case. For example, a component holding Microsoft.TeamFoundation.Client.dll and used
      // by two features is added.
      var sharedTeamFoundationComponents = sharedComponents.Where(c => c.Files.Any(i => i.Name.IndexOf("TeamFoundation", StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
      selectedComponents.AddRange(sharedTeamFoundationComponents);

      var regEntries = selectedComponents.SelectMany(c => c.RegistryEntries, (c, r) => r).ToList();
      // Both lists are written before anything is deleted, so they record what was missing
      // beforehand rather than what this run removed.
      var absentRegEntries = regEntries.Where(r => !r.Exists()).ToList();
      System.IO.File.WriteAllLines("entries.txt", absentRegEntries.Select(i => i.FullPath));

      var allFiles = selectedComponents.SelectMany(c => c.Files, (c, f) => f).ToList();
      var absentFiles = allFiles.Where(f => !f.Exists()).ToList();
      System.IO.File.WriteAllLines("files.txt", absentFiles.Select(i => i.FullPath));

      // Except compares by reference here, since these classes do not override equality, so it
      // keeps exactly the objects that passed Exists. Files are removed before registry values.
      foreach (var file in allFiles.Except(absentFiles)) {
        file.Delete();
      }

      foreach (var entry in regEntries.Except(absentRegEntries)) {
        entry.Delete();
      }
    }

    static Dictionary<string, RegistryEntry> ReadRegistryEntries(XElement msi, Dictionary<string, Component> components) {
      var result = from t in msi.Elements("table")
                   let name = t.Attribute("name")
                   where name != null && name.Value == "Registry"
                   from r in t.Elements("row")
                   let elements = r.Elements("td").GetEnumerator()
                   select new RegistryEntry {
                     // Object initializers run in written order, so each call takes the next td
                     // cell of the row: id, root, key, name, value, component. Reordering these
                     // lines would read the wrong columns.
                     Id = GetElementValue(elements),
                     Root = Convert.ToInt32(GetElementValue(elements)),
                     Key = FormatVar(GetElementValue(elements)),
                     Name = FormatVar(GetElementValue(elements)),
                     Value = GetElementValue(elements),
                     Component = components[GetElementValue(elements)]
                   };

      // Throws on a duplicate registry id, and only then attaches each entry to its component's
      // list.
      var dictionary = result.ToDictionary(i => i.Id);
      foreach (var pair in dictionary) {
        pair.Value.Component.RegistryEntries.Add(pair.Value);
      }

      return dictionary;
    }

    private static string FormatVar(string value) {
      if (value == null) {
        return value;
      }

      // Only Key and Name go through this replacement; Value is kept as read.
      return value.Replace("[VSAssemblyVersion]", "10.0.0.0");
    }

    static Dictionary<string, Directory> ReadDirectories(XElement msi) {
      var result = from t in msi.Elements("table")
                   let name = t.Attribute("name")
                   where name != null && name.Value == "Directory"
                   from r in t.Elements("row")
                   let elements = r.Elements("td").GetEnumerator()
                   select new {
                     Id = GetElementValue(elements),
                     DefaultDir = GetElementValue(elements),
                     Parent = GetElementValue(elements),
                   };

      // Materialized once so the same rows serve both passes. Every directory is created first, so
      // a parent row may appear after its child.
      var list = result.ToList();
      var dictionary = list
        .Select(t =>
          new Directory {
            Id = t.Id,
            Name = t.DefaultDir.LongName()
          })
        .ToDictionary(i => i.Id);

      foreach (var x in list) {
        if (!string.IsNullOrEmpty(x.Parent)) {
          // Throws if a parent id names no directory row.
          dictionary[x.Id].Parent = dictionary[x.Parent];
        }
      }

      return dictionary;
    }

    static Dictionary<string, File> ReadFiles(XElement msi, Dictionary<string, Component> components) {
      var result = from t in msi.Elements("table")
                   let name = t.Attribute("name")
                   where name != null && name.Value == "File"
                   from r in t.Elements("row")
                   let elements = r.Elements("td").GetEnumerator()
                   select new File {
                     Id = GetElementValue(elements),
                     Component = components[GetElementValue(elements)],
                     Name = GetElementValue(elements).LongName(),
                   };

      // The File rows are read only when ToDictionary runs. Component ids must already be in the
      // dictionary that ReadComponents returned.
      var dictionary = result.ToDictionary(i => i.Id);
      foreach (var pair in dictionary) {
        pair.Value.Component.Files.Add(pair.Value);
      }

      return dictionary;
    }

    static Dictionary<string, Component> ReadComponents(XElement msi, Dictionary<string, Feature> features, Dictionary<string, Directory> dirs) {
      var components = from t in msi.Elements("table")
                       let name = t.Attribute("name")
                       where name != null && name.Value == "Component"
                       from r in t.Elements("row")
                       let elements = r.Elements("td").GetEnumerator()
                       select new Component {
                         Id = GetElementValue(elements),
                         Guid = new Guid(GetElementValue(elements)),
                         Directory = dirs[GetElementValue(elements)],
                       };

      // Must run before FeatureComponents is read, since those rows look components up in this
      // dictionary.
      var result = components.ToDictionary(i => i.Id);

      var featureComponents = from t in msi.Elements("table")
                              let name = t.Attribute("name")
                              where name != null && name.Value == "FeatureComponents"
                              from r in t.Elements("row")
                              let elements = r.Elements("td").GetEnumerator()
                              select new {
                                Feature = features[GetElementValue(elements)],
                                Component = result[GetElementValue(elements)],
                              };

      // Links both directions, so a feature lists its components and each component lists every
      // feature that uses it.
      foreach (var pair in featureComponents) {
        pair.Feature.Components.Add(pair.Component);
        pair.Component.Features.Add(pair.Feature);
      }

      return result;
    }

    static Dictionary<string, Feature> ReadFeatures(XElement msi) {
      var result = from t in msi.Elements("table")
                   let name = t.Attribute("name")
                   where name != null && name.Value == "Feature"
                   from r in t.Elements("row")
                   let elements = r.Elements("td").GetEnumerator()
                   select new {
                     Id = GetElementValue(elements),
                     Title = GetElementValue(elements),
                     Description = GetElementValue(elements),
                     ParentId = GetElementValue(elements),
                   };

      // Same two-pass scheme as ReadDirectories, so parent links work in any row order.
      var list = result.ToList();
      var dictionary = list
        .Select(x =>
          new Feature {
            Id = x.Id,
            Title = x.Title,
            Description = x.Description,
          })
        .ToDictionary(i => i.Id);

      foreach (var x in list) {
        if (!string.IsNullOrEmpty(x.ParentId)) {
          dictionary[x.Id].Parent = dictionary[x.ParentId];
        }
      }

      // Runs after all features exist. Each row overwrites the Guid of the feature it names, so
      // with duplicates the last row wins.
      var features = from t in msi.Elements("table")
                     let name = t.Attribute("name")
                     where name != null && name.Value == "FeatureExtensionData"
                     from r in t.Elements("row")
                     let elements = r.Elements("td").GetEnumerator()
                     select new {
                       Feature = dictionary[GetElementValue(elements)],
                       Guid = new Guid(GetElementValue(elements)),
                     };
      foreach (var pair in features) {
        pair.Feature.Guid = pair.Guid;
      }

      return dictionary;
    }

    public static string GetElementValue(IEnumerator<XElement> element) {
      // Advances the row's cell enumerator by one and returns null once the cells run out. A short
      // row therefore gives null for its trailing columns.
      return element.MoveNext() ? element.Current.Value : null;
    }

    /// <summary>
    /// Installer names may hold a short and a long form as short|long; the text after the first bar
    /// is returned. For example, PROGRA~1|Program Files gives Program Files, and a name without a
    /// bar comes back unchanged.
    /// </summary>
    public static string LongName(this string name) {
      var index = name.IndexOf('|');
      if (index >= 0) {
        return name.Substring(index + 1);
      }

      return name;
    }
  }
}
