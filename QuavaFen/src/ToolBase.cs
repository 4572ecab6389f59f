/*
 * Base for interactive tools driven by a host: the host calls Start, forwards input through the
 * On* methods, then calls Stop. Each On* method records mouse positions where relevant, calls the
 * matching protected virtual hook that subclasses override, and, for mouse down, move and up and
 * for keys, copies the tool's Cursor to the host when they differ. A hook therefore changes the
 * pointer just by setting Cursor. Those handlers dereference Host, so they must arrive only
 * between Start and Stop.
 */
using System;
using System.Windows.Forms;

namespace QuavaFen
{
  public class ToolBase : ITool
  {
    public IToolHost Host { get; protected set; }
    private Cursor _Cursor = null;    // DO NOT ACCESS THIS DIRECTLY!!!
    public Cursor Cursor 
    { 
      get
      {
        return _Cursor;
      }
      protected set
      {
        _Cursor = value;
      }
    }
    /// <summary>
    /// Static, so changing it affects every tool.
    /// </summary>
    public static double HitDistance = 10.0;
    /// <summary>
    /// ToolSet.Find assigns Token and Arg just before handing out the tool, which lets one instance
    /// behave differently for each binding.
    /// </summary>
    public virtual object Token { get; set; }
    public virtual object Arg { get; set; }
    /// <summary>
    /// The default display name is the type name with "Tool" removed, so "SelectTool" gives
    /// "Select"; every occurrence is removed, not just a suffix.
    /// </summary>
    public virtual string Name(object token) 
    { 
      return GetType().Name.Replace("Tool", "");
    }

    public ToolBase()
    {

    }

    private Vector2 _ptMouse = new Vector2();
    public Vector2 ptMouse
    {
      get
      {
        return this._ptMouse;
      }
      private set
      {
        this._ptMouse = value;
      }
    }
    private Vector2 _ptMouseStart = new Vector2();
    public Vector2 ptMouseStart
    {
      get
      {
        return this._ptMouseStart;
      }
      private set
      {
        this._ptMouseStart = value;
      }
    }
    private Vector2 _ptMouseLast = new Vector2();
    public Vector2 ptMouseLast
    {
      get
      {
        return this._ptMouseLast;
      }
      private set
      {
        this._ptMouseLast = value;
      }
    }
    /// <summary>
    /// ptDiffStart is the offset from the press point and ptDiffLast is the step since the previous
    /// move. A press at (10,10), a move to (15,12), then a move to (20,20) gives ptDiffStart
    /// (10,10) and ptDiffLast (5,8).
    /// </summary>
    private Vector2 _ptDiffStart = new Vector2();
    public Vector2 ptDiffStart
    {
      get
      {
        return this._ptDiffStart;
      }
      private set
      {
        this._ptDiffStart = value;
      }
    }
    private Vector2 _ptDiffLast = new Vector2();
    public Vector2 ptDiffLast
    {
      get
      {
        return this._ptDiffLast;
      }
      private set
      {
        this._ptDiffLast = value;
      }
    }

    public virtual void Start(IToolHost host)
    {
      this.Host = host;
    }

    public virtual void Stop()
    {
      this.Host = null;
    }

    /// <summary>
    /// True when Arg is unset or is HandleConstraint.Constrained; any other Arg, including other
    /// HandleConstraint values, turns snapping off.
    /// </summary>
    public bool IsConstrained
    {
      get
      {
        if (Arg != null)
        {
          HandleConstraint hc;
          if (Arg is HandleConstraint)
          {
            hc = (HandleConstraint)Arg;
            return (hc == HandleConstraint.Constrained);
          }
          return false;
        }
        else
          return true;
      }
    }

    /// <summary>
    /// Snaps to a multiple of TransHandle.SnapGridIncrement when constrained and the increment is
    /// positive: with increment 5, x = 12 gives 12 / 5 = 2.4, rounded to 2, so 10. A zero or
    /// negative increment leaves the point unchanged.
    /// </summary>
    protected Vector2 ConstrainPoint(Vector2 pt)
    {
      if (IsConstrained && TransHandle.SnapGridIncrement > 0.0)
      {
        return (pt / TransHandle.SnapGridIncrement).Round * TransHandle.SnapGridIncrement;
      }
      else
        return pt;
    }

    /// <summary>
    /// Resets both the press point and the current point before the hook runs, so later move
    /// offsets are measured from this press.
    /// </summary>
    public bool OnMouseDown(MouseEventArgs e)
    {
      Vector2 pt = new Vector2(e.X, e.Y);
      this.ptMouseStart = pt;
      this.ptMouse = pt;
      bool ret = this.MouseDown(e);
      if (this.Host.Cursor != this.Cursor)
      {
        this.Host.Cursor = this.Cursor;
      }
      return ret;
    }

    public bool OnMouseMove(bool Capture, MouseEventArgs e)
    {
      // The previous position has to be saved before ptMouse is overwritten; otherwise ptDiffLast
      // would always be zero.
      this.ptMouseLast = ptMouse;
      this.ptMouse = new Vector2(e.X, e.Y);
      this.ptDiffStart = ptMouse - ptMouseStart;
      this.ptDiffLast = ptMouse - ptMouseLast;
      bool ret = this.MouseMove(Capture, e);
      if (this.Host.Cursor != this.Cursor)
      {
        this.Host.Cursor = this.Cursor;
      }
      return ret;
    }

    public void OnMouseUp(bool Capture, MouseEventArgs e)
    {
      this.MouseUp(Capture, e); 
      if (this.Host.Cursor != this.Cursor)
      {
        this.Host.Cursor = this.Cursor;
      }
    }

    public bool OnKeyDown(KeyEventArgs e)
    {
      var ret = this.KeyDown(e);
      if (this.Host.Cursor != this.Cursor)
      {
        this.Host.Cursor = this.Cursor;
      }
      return ret;
    }

    public bool OnKeyUp(KeyEventArgs e)
    {
      var ret = this.KeyUp(e);
      if (this.Host.Cursor != this.Cursor)
      {
        this.Host.Cursor = this.Cursor;
      }
      return ret;
    }

    /// <summary>
    /// Wheel and double-click go straight to their hooks without copying the cursor to the host.
    /// </summary>
    public bool OnMouseWheel(MouseEventArgs e)
    {
      return this.MouseWheel(e);
    }

    public void OnMouseDoubleClick(MouseEventArgs e)
    {
      this.MouseDoubleClick(e);
    }

    /// <summary>
    /// By default, mouse down and move report true, key and wheel hooks report false, and up and
    /// double-click do nothing; the host decides what the returned value means.
    /// </summary>
    protected virtual bool MouseDown(MouseEventArgs e)
    {
      return true;
    }

    protected virtual bool MouseMove(bool Capture, MouseEventArgs e)
    {
      return true;
    }

    protected virtual void MouseUp(bool Capture, MouseEventArgs e)
    {
    }

    protected virtual bool KeyDown(KeyEventArgs e)
    {
      return false;
    }

    protected virtual bool KeyUp(KeyEventArgs e)
    {
      return false;
    }

    protected virtual bool MouseWheel(MouseEventArgs e)
    {
      return false;
    }

    protected virtual void MouseDoubleClick(MouseEventArgs e)
    {
    }
  }
}
