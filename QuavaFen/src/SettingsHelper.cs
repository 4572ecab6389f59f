/*
 * Persists a form's window placement and control layout in two ways. SettingsToString and
 * SettingsFromString build and read a compact XML string. LoadSettings, SaveSettings and the list
 * view helpers use typed values in an ApplicationSettingsBase. Both paths collect split
 * containers, splitters, property grids and list views from anywhere in the form's control tree
 * with the recursive FindCtrls, and on load they match them back up by control Name. The
 * settings-store path reads and writes the bool "SettingsUpgraded" and the prefixed FormSize and
 * FormLocation properties directly; other keys are touched only when FindSettingsProperty reports
 * that they are declared.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;

namespace QuavaFen
{
  public static class SettingsHelper
  {
    /// <summary>
    /// Depth-first walk that adds every control of type T, including ones nested inside panels and
    /// containers. Results accumulate in the caller's list, so pass a fresh list for each search.
    /// </summary>
    private static void FindCtrls<T>(Control.ControlCollection coll, ref List<T> ctrls) where T : Control
    {
      foreach (Control ctrl in coll)
      {
        T item = ctrl as T;
        if (item != null)
        {
          ctrls.Add(item);
        }
        if (ctrl.Controls != null)
        {
          FindCtrls<T>(ctrl.Controls, ref ctrls);
        }
      }
    }

    /// <summary>
    /// Linear scan of the declared settings properties by exact, case-sensitive name. Returns false
    /// for a null store or a blank name instead of throwing, which lets callers treat optional keys
    /// as absent.
    /// </summary>
    public static bool FindSettingsProperty(ApplicationSettingsBase settings, string name)
    {
      if (settings == null || string.IsNullOrWhiteSpace(name))
        return false;
      foreach (object prop in settings.Properties)
      {
        if (((SettingsProperty)prop).Name == name)
          return true;
      }
      return false;
    }

    /// <summary>
    /// Used for a minimized form: asks Win32 for the window placement, which requires Length to be
    /// set to the struct size before the call. Returns Maximized when the restore-to-maximized flag
    /// is set, otherwise Normal.
    /// </summary>
    public static FormWindowState RestoreWindowState(Form form)
    {
      WINDOWPLACEMENT placement = default(WINDOWPLACEMENT);
      placement.Length = Marshal.SizeOf<WINDOWPLACEMENT>(placement);
      User32.GetWindowPlacement(form.Handle, ref placement);
      // restore to maximized
      if ((placement.Flags & 2) == 2)
        return FormWindowState.Maximized;
      return FormWindowState.Normal;
    }

    public static string SettingsToString(Form form)
    {
      if (form == null)
        return null;

      XElement root = new XElement("FormSettings");
      // A minimized form reports Minimized, which is not worth restoring, so the state it would
      // come back to is stored instead.
      FormWindowState state = form.WindowState == FormWindowState.Minimized ? RestoreWindowState(form) : form.WindowState;
      // While maximized or minimized, Bounds describes the current window, so RestoreBounds
      // supplies the normal-size rectangle to restore into.
      Rectangle bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
      Xml3.AddElement(root, "Maximized", state == FormWindowState.Maximized);
      // Size and location are stored as plain integer pairs, "width,height" and "x,y".
      Xml3.AddElement(root, "FormSize", string.Format("{0},{1}", bounds.Size.Width, bounds.Size.Height));
      Xml3.AddElement(root, "FormLocation", string.Format("{0},{1}", bounds.Location.X, bounds.Location.Y));

      List<SplitContainer> splitContainers = new List<SplitContainer>();
      FindCtrls<SplitContainer>(form.Controls, ref splitContainers);
      foreach (SplitContainer sc in splitContainers)
      {
        // The distance is saved together with the container's extent along the split axis (Height
        // when horizontal, Width when vertical) so loading can rescale it to a resized container.
        XElement el = Xml3.AddElement(root, "SplitterDistance", sc.SplitterDistance);
        Xml3.AddAttribute(el, "Name", sc.Name);
        if (sc.Orientation == Orientation.Horizontal)
          Xml3.AddAttribute(el, "Height", sc.Height);
        else
          Xml3.AddAttribute(el, "Width", sc.Width);
        el = Xml3.AddElement(root, "Panel1Collapsed", sc.Panel1Collapsed);
        Xml3.AddAttribute(el, "Name", sc.Name);
      }

      List<Splitter> splitters = new List<Splitter>();
      FindCtrls<Splitter>(form.Controls, ref splitters);
      foreach (Splitter sp in splitters)
      {
        Xml3.AddAttribute(Xml3.AddElement(root, "SplitPosition", sp.SplitPosition), "Name", sp.Name);
      }

      List<PropertyGrid> grids = new List<PropertyGrid>();
      FindCtrls<PropertyGrid>(form.Controls, ref grids);
      foreach (PropertyGrid pg in grids)
      {
        Xml3.AddAttribute(Xml3.AddElement(root, "GridLabelWidth", PropGridHelper.GetLabelWidth(pg)), "Name", pg.Name);
      }

      List<ListView> listViews = new List<ListView>();
      FindCtrls<ListView>(form.Controls, ref listViews);
      foreach (ListView lv in listViews)
      {
        // One element per column, keyed by list view name and column header text.
        foreach (ColumnHeader col in lv.Columns)
        {
          XElement el = Xml3.AddElement(root, "ListViewColumnWidth", col.Width);
          Xml3.AddAttribute(el, "Name", lv.Name);
          Xml3.AddAttribute(el, "Column", col.Text);
        }
      }

      Xml3.SaveProperties(root, form);
      // DisableFormatting produces a single-line string with no indentation.
      return root.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Applies a string produced by SettingsToString. Size is applied only for sizable borders and
    /// the maximized state only when the form has a maximize box; location is always applied. Each
    /// control element is matched by Name among the form's current controls, and elements whose
    /// control is not found are skipped.
    /// </summary>
    public static void SettingsFromString(Form form, string settings)
    {
      if (form == null || string.IsNullOrWhiteSpace(settings))
        return;

      // A malformed string makes XElement.Parse throw; only null, empty or whitespace input is
      // ignored above.
      XElement root = XElement.Parse(settings);
      if (form.FormBorderStyle == FormBorderStyle.Sizable || form.FormBorderStyle == FormBorderStyle.SizableToolWindow)
        form.Size = Xml3.GetChildSize(root, "FormSize", form.Size);
      form.Location = Xml3.GetChildPoint(root, "FormLocation", form.Location);
      if (form.MaximizeBox && Xml3.GetChildBool(root, "Maximized", false))
        form.WindowState = FormWindowState.Maximized;

      List<SplitContainer> splitContainers = new List<SplitContainer>();
      FindCtrls<SplitContainer>(form.Controls, ref splitContainers);
      List<Splitter> splitters = new List<Splitter>();
      FindCtrls<Splitter>(form.Controls, ref splitters);
      List<PropertyGrid> grids = new List<PropertyGrid>();
      FindCtrls<PropertyGrid>(form.Controls, ref grids);
      List<ListView> listViews = new List<ListView>();
      FindCtrls<ListView>(form.Controls, ref listViews);

      // docked splitters first: they size the split containers whose distances scale with their size
      foreach (XElement el in root.Elements().OrderBy(x => x.Name.LocalName != "SplitPosition"))
      {
        // The OrderBy key is false only for SplitPosition, and false sorts before true, so those
        // elements come first; OrderBy is stable, so the rest keep their saved order. Element
        // names not handled below are ignored.
        switch (el.Name.LocalName)
        {
          case "SplitterDistance":
          {
            string name = el.Attribute("Name").Value;
            SplitContainer sc = splitContainers.Find(x => x.Name == name);
            // Here continue moves on to the next element, because it applies to the foreach loop
            // rather than to the switch.
            if (sc == null)
              continue;
            int distance = int.Parse(el.Value, Conversion.InvariantCulture);
            if (sc.Orientation == Orientation.Horizontal)
            {
              string heightText = el.Attribute("Height")?.Value;
              int height = string.IsNullOrWhiteSpace(heightText) ? sc.Height : int.Parse(heightText, Conversion.InvariantCulture);
              // Scales the distance by the ratio of current to saved height: saved 100 at height
              // 200, now height 300, gives 300 / 200 * 100 = 150. A missing Height attribute falls
              // back to the current height, a ratio of 1.
              sc.SplitterDistance = (int)((double)sc.Height / height * distance);
            }
            else
            {
              string widthText = el.Attribute("Width")?.Value;
              int width = string.IsNullOrWhiteSpace(widthText) ? sc.Width : int.Parse(widthText, Conversion.InvariantCulture);
              sc.SplitterDistance = (int)((double)sc.Width / width * distance);
            }
            break;
          }
          case "Panel1Collapsed":
          {
            string name = el.Attribute("Name").Value;
            SplitContainer sc = splitContainers.Find(x => x.Name == name);
            if (sc == null)
              continue;
            // bool.Parse accepts "True" or "False" in any letter case and throws on other text.
            sc.Panel1Collapsed = bool.Parse(el.Value);
            break;
          }
          case "GridLabelWidth":
          {
            string name = el.Attribute("Name").Value;
            PropertyGrid pg = grids.Find(x => x.Name == name);
            if (pg == null)
              continue;
            PropGridHelper.SetLabelWidth(pg, int.Parse(el.Value, Conversion.InvariantCulture));
            break;
          }
          case "SplitPosition":
          {
            string name = el.Attribute("Name").Value;
            Splitter sp = splitters.Find(x => x.Name == name);
            if (sp == null)
              continue;
            sp.SplitPosition = int.Parse(el.Value, Conversion.InvariantCulture);
            break;
          }
          case "ListViewColumnWidth":
          {
            string name = el.Attribute("Name").Value;
            string column = el.Attribute("Column").Value;
            ListView lv = listViews.Find(x => x.Name == name);
            if (lv == null)
              continue;
            // Takes the first column whose header text matches; if none matches, the saved width
            // is dropped.
            ColumnHeader found = null;
            foreach (ColumnHeader col in lv.Columns)
            {
              if (col.Text == column)
              {
                found = col;
                break;
              }
            }
            if (found != null)
              found.Width = int.Parse(el.Value, Conversion.InvariantCulture);
            break;
          }
        }
      }

      Xml3.LoadProperties(root, form);
    }

    /// <summary>
    /// Runs ApplicationSettingsBase.Upgrade, which copies values saved by the previous application
    /// version, then sets SettingsUpgraded so later calls skip it once the store is saved. The cast
    /// requires that property to exist as a bool.
    /// </summary>
    public static void UpgradeSettings(ApplicationSettingsBase Settings)
    {
      if (!(bool)Settings["SettingsUpgraded"])
      {
        Settings.Upgrade();
        Settings["SettingsUpgraded"] = true;
      }
    }

    /// <summary>
    /// Reads form size, location, splitter distances and property-grid label widths from typed
    /// settings. The default empty Prefix uses unprefixed keys; null uses the form name plus an
    /// underscore, so a form named "MainForm" reads "MainForm_FormSize". The same one-time upgrade
    /// as UpgradeSettings runs first.
    /// </summary>
    public static void LoadSettings(Form Form, ApplicationSettingsBase Settings, string Prefix = "")
    {
      if (Prefix == null)
        Prefix = Form.Name + "_";
      if (!(bool)Settings["SettingsUpgraded"])
      {
        Settings.Upgrade();
        Settings["SettingsUpgraded"] = true;
      }
      Form.Size = (Size)Settings[Prefix + "FormSize"];
      Form.Location = (Point)Settings[Prefix + "FormLocation"];

      List<SplitContainer> splitContainers = new List<SplitContainer>();
      FindCtrls<SplitContainer>(Form.Controls, ref splitContainers);
      foreach (SplitContainer sc in splitContainers)
      {
        string key = null;
        // A container named splitContainer2 with prefix "Main_" is looked up first as
        // "Main_Split2Distance", then as "Main_splitContainer2Distance"; if neither exists, it
        // keeps its current distance.
        if (sc.Name.StartsWith("splitContainer"))
        {
          key = Prefix + "Split" + sc.Name.Substring("splitContainer".Length) + "Distance";
          if (!FindSettingsProperty(Settings, key))
            key = null;
        }
        if (key == null)
        {
          key = Prefix + sc.Name + "Distance";
          if (!FindSettingsProperty(Settings, key))
            continue;
        }
        sc.SplitterDistance = (int)Settings[key];
      }

      List<PropertyGrid> grids = new List<PropertyGrid>();
      FindCtrls<PropertyGrid>(Form.Controls, ref grids);
      foreach (PropertyGrid pg in grids)
      {
        // Label widths use prefix + grid name + "LabelWidth" and are applied only when that
        // property is declared.
        string key = Prefix + pg.Name + "LabelWidth";
        if (FindSettingsProperty(Settings, key))
          PropGridHelper.SetLabelWidth(pg, (int)Settings[key]);
      }
    }

    /// <summary>
    /// Writes the same keys LoadSettings reads, then saves the store. Nothing is written while the
    /// form is minimized. When maximized, RestoreBounds supplies the normal size and location, so
    /// the next load does not open at full-screen size.
    /// </summary>
    public static void SaveSettings(Form Form, ApplicationSettingsBase Settings, string Prefix = "")
    {
      if (Prefix == null)
        Prefix = Form.Name + "_";
      if (Form.WindowState == FormWindowState.Minimized)
        return;

      Settings[Prefix + "FormSize"] = Form.WindowState == FormWindowState.Normal ? Form.Size : Form.RestoreBounds.Size;
      Settings[Prefix + "FormLocation"] = Form.WindowState == FormWindowState.Normal ? Form.Location : Form.RestoreBounds.Location;

      List<SplitContainer> splitContainers = new List<SplitContainer>();
      FindCtrls<SplitContainer>(Form.Controls, ref splitContainers);
      foreach (SplitContainer sc in splitContainers)
      {
        string key = null;
        if (sc.Name.StartsWith("splitContainer"))
        {
          key = Prefix + "Split" + sc.Name.Substring("splitContainer".Length) + "Distance";
          if (!FindSettingsProperty(Settings, key))
            key = null;
        }
        if (key == null)
        {
          key = Prefix + sc.Name + "Distance";
          if (!FindSettingsProperty(Settings, key))
            continue;
        }
        Settings[key] = sc.SplitterDistance;
      }

      List<PropertyGrid> grids = new List<PropertyGrid>();
      FindCtrls<PropertyGrid>(Form.Controls, ref grids);
      foreach (PropertyGrid pg in grids)
      {
        string key = Prefix + pg.Name + "LabelWidth";
        if (FindSettingsProperty(Settings, key))
          Settings[key] = PropGridHelper.GetLabelWidth(pg);
      }
      // Save persists every pending value in the store, including ones changed elsewhere.
      Settings.Save();
    }

    /// <summary>
    /// Builds a key fragment from the header text by removing every character that is not a letter,
    /// digit or underscore: "File Name (ext)" becomes "FileNameext". The index advances only when a
    /// character is kept, because a removal shifts the next character into position i.
    /// </summary>
    private static string ListViewColumnName(ColumnHeader c)
    {
      string name = c.Text;
      int i = 0;
      while (i < name.Length)
      {
        if (char.IsLetterOrDigit(name[i]) || name[i] == '_')
          i++;
        else
          name = name.Remove(i, 1);
      }
      return name;
    }

    /// <summary>
    /// The key is list view name + cleaned header text + "Width", for example
    /// "listView1FileNameWidth". There is no existence check, so each column needs a matching int
    /// setting.
    /// </summary>
    public static void LoadListViewSettings(ListView listView, ApplicationSettingsBase Settings)
    {
      foreach (ColumnHeader col in listView.Columns)
      {
        col.Width = (int)Settings[listView.Name + ListViewColumnName(col) + "Width"];
      }
    }

    /// <summary>
    /// Writes widths under the same keys but does not call Save, so the caller must.
    /// </summary>
    public static void SaveListViewSettings(ListView listView, ApplicationSettingsBase Settings)
    {
      foreach (ColumnHeader col in listView.Columns)
      {
        Settings[listView.Name + ListViewColumnName(col) + "Width"] = col.Width;
      }
    }
  }
}
