/*
 * These tests write an msi document of named tables to vs.xml, run the Remover assembly's entry
 * point with no arguments, and then check the files, the registry keys, and the files.txt and
 * entries.txt lists left behind. Each test gets a fresh temporary current folder and a random key
 * under HKEY_CURRENT_USER\Software, and Dispose removes both. WriteMsi always adds the same
 * Directory, Feature and FeatureExtensionData tables, and each test adds its own Component,
 * FeatureComponents, File or Registry rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace TFSremover.Tests {
  // Each test runs the program's entry point in a new temporary folder, as a user's run does.
  // They stay in one class because they change the current folder.
  public class ProgramTests : IDisposable {
    readonly string oldFolder = Environment.CurrentDirectory;
    readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Registry rows are rooted at this random key so the test never touches real entries; the
    /// false passed in Dispose keeps cleanup quiet when no run created the key.
    /// </summary>
    readonly string key = @"Software\" + Guid.NewGuid().ToString("N");

    public ProgramTests() {
      System.IO.Directory.CreateDirectory(folder);
      Environment.CurrentDirectory = folder;
    }

    public void Dispose() {
      // The current folder is restored first, because the temporary folder cannot be deleted while
      // it is still the current one.
      Environment.CurrentDirectory = oldFolder;
      System.IO.Directory.Delete(folder, true);
      Registry.CurrentUser.DeleteSubKeyTree(key, false);
    }

    static void Run() {
      // Reflection wraps whatever the entry point throws in a TargetInvocationException, which is
      // why the last test unwraps InnerException.
      Assembly.Load("Remover").EntryPoint.Invoke(null, new object[] { new string[0] });
    }

    /// <summary>
    /// Cells carry no column names, so a cell's meaning comes only from its position in the row.
    /// </summary>
    static XElement Table(string name, params string[][] rows) {
      return new XElement("table", new XAttribute("name", name),
        rows.Select(r => new XElement("row", r.Select(c => new XElement("td", c)))));
    }

    static string[] Row(params string[] cells) {
      return cells;
    }

    // The Directory and Feature tables list a child before its parent.
    static void WriteMsi(params XElement[] tables) {
      new XElement("msi",
        Table("Directory",
          Row("Bin", "BIN|bin", "App"),
          Row("App", "APPDIR~1|App Dir", "SourceDir"),
          Row("SourceDir", "SourceDir", ""),
          Row("Tool", "Tool", "PF"),
          Row("PF", "PROGRA~1|Program Files", "SourceDir")),
        Table("Feature",
          Row("TeamExplorer_enu", "Team Explorer", "Client", "Root"),
          Row("Other", "Other", "Other", "Root"),
          Row("Root", "Root", "All", "")),
        Table("FeatureExtensionData", Row("TeamExplorer_enu", "11111111-1111-1111-1111-111111111111")),
        tables).Save("vs.xml");
    }

    /// <summary>
    /// Arguments come in id and directory pairs, with a random braced GUID filling the middle
    /// column; an odd count would index past the end.
    /// </summary>
    static XElement Components(params string[] idsAndDirs) {
      var rows = new List<string[]>();
      for (var i = 0; i < idsAndDirs.Length; i += 2) {
        rows.Add(Row(idsAndDirs[i], Guid.NewGuid().ToString("B"), idsAndDirs[i + 1]));
      }

      return Table("Component", rows.ToArray());
    }

    [Fact]
    public void DeletesPresentFilesOfSelectedComponentsAndListsAbsentOnes() {
      WriteMsi(
        Components("Own", "Tool", "SharedTf", "Bin", "Shared", "Bin", "OtherOnly", "App"),
        Table("FeatureComponents",
          Row("TeamExplorer_enu", "Own"),
          Row("TeamExplorer_enu", "SharedTf"), Row("Other", "SharedTf"),
          Row("TeamExplorer_enu", "Shared"), Row("Other", "Shared"),
          Row("Other", "OtherOnly")),
        Table("File",
          Row("f1", "Own", "OWN~1.DLL|own.dll"),
          Row("f2", "Own", "gone.dll"),
          Row("f3", "SharedTf", "My.teamfoundation.Client.dll"),
          Row("f4", "SharedTf", "absent.dll"),
          Row("f5", "Shared", "shared.dll"),
          Row("f6", "OtherOnly", "other.dll"),
          Row("f7", "OtherOnly", "missing.dll")));
      // Tool sits under PF, which is expected to resolve to the real Program Files folder, while
      // Bin resolves relative to the current folder to SourceDir\App Dir\bin by taking the long
      // name after the bar.
      var tool = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Tool\";
      var bin = @"SourceDir\App Dir\bin\";
      var present = new[] { tool + "own.dll", bin + "My.teamfoundation.Client.dll", bin + "shared.dll", @"SourceDir\App Dir\other.dll" };
      foreach (var path in present) {
        System.IO.File.WriteAllText(path, "");
      }

      Run();

      // Only own.dll and the teamfoundation file, which is shared with Other, are expected to go;
      // shared.dll and other.dll stay. Only the missing files of TeamExplorer_enu components are
      // listed, so missing.dll is not.
      Assert.Equal(new[] { false, false, true, true }, present.Select(System.IO.File.Exists));
      Assert.Equal(new[] { tool + "gone.dll", bin + "absent.dll" }, System.IO.File.ReadAllLines("files.txt"));
    }

    [Fact]
    public void DeletesPresentRegistryEntriesOfSelectedComponentsAndListsAbsentOnes() {
      WriteMsi(
        Components("Own", "SourceDir", "Shared", "SourceDir"),
        Table("FeatureComponents", Row("TeamExplorer_enu", "Own"), Row("TeamExplorer_enu", "Shared"), Row("Other", "Shared")),
        Table("Registry",
          Row("r1", "1", key + @"\[VSAssemblyVersion]", "Val", "x", "Own"),
          Row("r2", "1", key + @"\Whole", "", "", "Own"),
          Row("r3", "0", key + @"\absent", "a", "", "Own"),
          Row("r4", "2", key + @"\absent", "a", "", "Own"),
          Row("r5", "3", key + @"\absent", "a", "", "Own"),
          Row("r6", "-1", key + @"\absent", "a", "", "Own"),
          Row("r7", "1", key + @"\Keep", "k", "x", "Shared")));
      using (var version = Registry.CurrentUser.CreateSubKey(key + @"\10.0.0.0")) {
        version.SetValue("Val", "x");
        version.SetValue("Sibling", "y");
      }
      using (var whole = Registry.CurrentUser.CreateSubKey(key + @"\Whole")) {
        whole.SetValue("", "d");
        whole.SetValue("Other", "o");
        whole.CreateSubKey("Sub").SetValue("z", "1");
      }
      Registry.CurrentUser.CreateSubKey(key + @"\Keep").SetValue("k", "x");

      Run();

      using (var version = Registry.CurrentUser.OpenSubKey(key + @"\10.0.0.0")) {
        Assert.Equal(new[] { "Sibling" }, version.GetValueNames());
      }
      using (var whole = Registry.CurrentUser.OpenSubKey(key + @"\Whole")) {
        Assert.Equal(new[] { "Other" }, whole.GetValueNames());
        Assert.Equal(1, whole.SubKeyCount);
      }
      Assert.Equal("x", Registry.GetValue(@"HKEY_CURRENT_USER\" + key + @"\Keep", "k", null));
      Assert.Equal(
        new[] { "HKEY_CLASSES_ROOT", "HKEY_LOCAL_MACHINE", "HKEY_USERS", "HKEY_CURRENT_USER" }.Select(r => r + @"\" + key + @"\absent"),
        System.IO.File.ReadAllLines("entries.txt"));
    }

    [Fact]
    public void StopsOnMissingInputOrUnknownNames() {
      // With no vs.xml the run should fail on the file; an empty msi should fail on a missing
      // table, and a FeatureComponents row naming an unknown component should fail the same way.
      Assert.IsType<FileNotFoundException>(Assert.Throws<TargetInvocationException>(Run).InnerException);

      new XElement("msi").Save("vs.xml");
      Assert.IsType<KeyNotFoundException>(Assert.Throws<TargetInvocationException>(Run).InnerException);

      WriteMsi(Components("Own", "SourceDir"), Table("FeatureComponents", Row("TeamExplorer_enu", "Unknown")));
      Assert.IsType<KeyNotFoundException>(Assert.Throws<TargetInvocationException>(Run).InnerException);
    }
  }
}
