/*
 * Maps mouse-button and modifier-key combinations to tools. A ToolMap holds a tool, the masked
 * button and key values that select it, and a Token and Arg for the tool. A ToolSet keeps an
 * ordered list of maps; given the current buttons and keys, it returns the tool of the first
 * matching map after handing it that map's Token and Arg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace QuavaFen
{
  public class ToolMap
  {
    public ITool Tool;
    public MouseButtons ButtonMask;
    public MouseButtons ButtonValue;
    public Keys KeyMask;
    public Keys KeyValue;
    public object Token;
    public object Arg;

    /// <summary>
    /// A combination matches when the pressed buttons and keys, ANDed with the masks, exactly equal
    /// the values; bits outside the masks are ignored.
    /// </summary>
    public ToolMap(ITool tool, MouseButtons buttonMask, MouseButtons buttonValue, Keys keyMask, Keys keyValue,
        object token = null, object arg = null)
    {
      Tool = tool;
      ButtonMask = buttonMask;
      ButtonValue = buttonValue;
      KeyMask = keyMask;
      KeyValue = keyValue;
      Token = token;
      Arg = arg;
    }
    /// <summary>
    /// Masks all three main buttons plus Shift, Control and Alt, so an extra press of any of these
    /// prevents a match.
    /// </summary>
    public ToolMap(ITool tool, MouseButtons buttonValue, Keys keyValue, object token = null, object arg = null)
      : this(tool, MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, buttonValue, Keys.Shift | Keys.Control | Keys.Alt, keyValue, token, arg)
    {
    }

    /// <summary>
    /// Returns a cached map with equal buttons, masks, token and arg, otherwise a new one. Token
    /// and arg are compared by reference, and the tool is not compared. The default key mask leaves
    /// out Alt, so Alt is ignored.
    /// </summary>
    public static ToolMap Create(ITool tool,
        MouseButtons buttonValue, Keys keyValue = Keys.None,
        MouseButtons buttonMask = MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle,
        Keys keyMask = Keys.Shift | Keys.Control,
        object Token = null, object Arg = null)
    {
      var item = Cache.FirstOrDefault(m => (m.ButtonValue == buttonValue && m.ButtonMask == buttonMask &&
          m.KeyValue == keyValue && m.KeyMask == keyMask && m.Token == Token && m.Arg == Arg));
      if (item == null)
        item = new ToolMap(tool, buttonMask, buttonValue, keyMask, keyValue, Token, Arg);
      return item;
    }

    /// <summary>
    /// For example, Left with Shift on a SelectTool with a Constrained arg gives "Left+Shift:
    /// Select (Constrained)". With no button or key, only the tool name is returned and Arg is left
    /// out.
    /// </summary>
    public string Label
    {
      get
      {
        List<string> list = new List<string>();
        if (ButtonValue != MouseButtons.None)
        {
          list.Add(ButtonValue.ToString());
        }
        if (KeyValue != Keys.None)
        {
          list.Add(KeyValue.ToString());
        }
        if (list.Count == 0)
          return Tool.Name(Token);
        else
        {
          var s = String.Join("+", list) + ": " + Tool.Name(Token);
          if (Arg != null)
            s += " (" + Arg.ToString() + ")";
          return s;
        }
      }
    }

    protected static List<ToolMap> Cache = new List<ToolMap>();
  }

  public class ToolSet
  {
    public string Label
    {
      get
      {
        // Labels of all maps, in insertion order, separated by a semicolon and two spaces.
        return String.Join(";  ", Maps.Select(t => t.Label));
      }
    }

    public Keys Key { get; set; }

    protected List<ToolMap> Maps = new List<ToolMap>();

    public ToolSet() { }
    public ToolSet(IEnumerable<ToolMap> maps)
    {
      foreach (var tm in maps)
      {
        Add(tm);
      }
    }
    public ToolSet(params ToolMap[] maps)
    {
      foreach (var tm in maps)
      {
        Add(tm);
      }
    }

    public void Add(ToolMap toolMap)
    {
      Maps.Add(toolMap);
    }

    /// <summary>
    /// Searches in insertion order, so an earlier, more general map hides later maps it also
    /// matches. Token and Arg are written into the shared tool instance on every hit, replacing
    /// values from any earlier match.
    /// </summary>
    public ITool Find(MouseButtons btns, Keys keys)
    {
      var tm = Maps.Find(m => ((btns & m.ButtonMask) == m.ButtonValue && (keys & m.KeyMask) == m.KeyValue));
      if (tm == null)
        return null;
      else
      {
        tm.Tool.Token = tm.Token;
        tm.Tool.Arg = tm.Arg;
        return tm.Tool;
      }
    }
  }
}
