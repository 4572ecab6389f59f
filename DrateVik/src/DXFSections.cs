/*
 * Models the top of a DXF document: a root that holds its sections, a HEADER section with
 * variables, and a TABLES section with tables. When FindOrCreate adds a section, the list is
 * re-sorted into SectionNames order. The header parses its variables from its raw tokens on first
 * access and writes them back as token pairs in Tokenize. The root's GetVariable and SetVariable
 * reach the variables through the HEADER section.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuavaFen;

namespace DrateVik
{
  [DXFType("ROOT", "", "EOF", false, AcadVersions.AC1006)]
  public class DXFSections : DXFItem
  {
    public DXFSections()
    {
      NextHandle = 1;
    }

    [DXFCode(-1)]
    public DXFItemList<DXFSection> Sections { get; set; }

    public DXFSection this[string name] => Sections.Find(name);

    public DXFSection FindOrCreate(SectionNames sectionName)
    {
      // The count is compared before and after the call, so the list is sorted only when a section
      // was added; a null list counts as zero.
      var count = Sections == null ? 0 : Sections.Count;
      string name = sectionName.ToString();
      var section = FindOrCreateName<DXFSection>(Sections, name, this);
      if ((Sections == null ? 0 : Sections.Count) != count)
      {
        Sections.Sort();
      }
      return section;
    }

    public DXFHeaderVariable GetVariable(string name)
    {
      // GetVariable returns null when there is no HEADER section, while SetVariable below creates
      // one.
      if (this["HEADER"] is DXFHeader header)
        return header.GetVariable(name);
      else
        return null;
    }

    public DXFHeaderVariable SetVariable(string name, int code, dynamic value)
    {
      var header = FindOrCreate(SectionNames.HEADER) as DXFHeader;
      return header.SetVariable(name, code, value);
    }
  }

  [DXFType("SECTION", "*", "", false, AcadVersions.AC1006)]
  public class DXFSection : DXFItem, IComparable<DXFSection>
  {
    [DXFCode(2, true, 0)]
    public override string Name
    {
      get => base.Name;
      set => base.Name = value;
    }

    public int CompareTo(DXFSection other)
    {
      // Names are parsed into SectionNames without regard to case. An unknown name gets
      // int.MaxValue, so it sorts after every known section, and two unknown names compare equal.
      var A = Enum.TryParse(Name, true, out SectionNames a) ? (int)a : int.MaxValue;
      var B = Enum.TryParse(other.Name, true, out SectionNames b) ? (int)b : int.MaxValue;
      return A - B;
    }
  }

  [DXFType("SECTION", "HEADER", "ENDSEC", false, AcadVersions.AC1006)]
  public class DXFHeader : DXFSection
  {
    protected List<DXFHeaderVariable> _Variables;

    [System.ComponentModel.Editor(typeof(NullEditor), typeof(System.Drawing.Design.UITypeEditor))]
    [TypeConverter(typeof(CustomExpandableObjectConverter))]
    public List<DXFHeaderVariable> Variables
    {
      get
      {
        // The list is built once, from the section's tokens; later calls return the same list, so
        // edits made to it are what Tokenize writes.
        if (_Variables == null)
        {
          _Variables = new List<DXFHeaderVariable>();
          if (Tokens != null)
          {
            var token = Tokens.First;
            while (token != null)
            {
              // Only a code 9 token starts a variable. Its value is the variable name, and the
              // next token supplies both the code and the value. Any other token is skipped.
              if (token.Code != 9)
              {
                token = token.Next;
                continue;
              }
              string name = token.Value;
              token = token.Next;
              var code = token.Code;
              dynamic value;
              // For a vector code, DXFToken.Vector takes the cursor by ref and reads the point
              // into one value, moving the cursor past it. Otherwise a single token is read and
              // the cursor steps over it.
              if (DXFToken.CodeIsVectorX(token.Code))
              {
                value = DXFToken.Vector(ref token, 3);
              }
              else
              {
                value = token.Value;
                token = token.Next;
              }
              _Variables.Add(new DXFHeaderVariable(name, code, value));
            }
          }
        }
        return _Variables;
      }
    }

    public DXFHeaderVariable GetVariable(string name)
    {
      return Variables.FirstOrDefault(v => v.Name == name);
    }

    /// <summary>
    /// Updates an existing variable's code and value in place, or appends a new variable at the end
    /// of the list.
    /// </summary>
    public DXFHeaderVariable SetVariable(string name, int code, dynamic value)
    {
      var variable = GetVariable(name);
      if (variable == null)
      {
        variable = new DXFHeaderVariable(name, code, value);
        Variables.Add(variable);
      }
      else
      {
        variable.Code = code;
        variable.Value = value;
      }
      return variable;
    }

    public override void Tokenize()
    {
      var variables = Variables; // read from the tokens before they are replaced
      base.Tokenize();

      // Each variable is written back in list order as a code 9 name token followed by its value
      // under its own code.
      foreach (var h in variables)
      {
        Put(9, h.Name);
        Put(h.Code, h.Value);
      }
    }
  }

  [TypeConverter(typeof(SelfConverter))]
  public class DXFHeaderVariable : ISelfConverter
  {
    static DXFHeaderVariable()
    {
      ExpandableTypeDescriptionProvider<List<DXFHeaderVariable>>.AddProvider(false);
    }

    public DXFHeaderVariable(string name, int code, dynamic value)
    {
      Name = name;
      Code = code;
      Value = value;
    }

    public string Name { get; set; }
    public int Code { get; set; }
    public dynamic Value { get; set; }

    public override string ToString()
    {
      return string.Format(Conversion.InvariantCulture, "{0}: {1}", Name, Value);
    }

    public string ConvertToString()
    {
      return ToString();
    }

    /// <summary>
    /// Text conversion returns the variable unchanged.
    /// </summary>
    public object ConvertFromString(string s)
    {
      return this;
    }
  }

  [DXFType("SECTION", "CLASSES", "ENDSEC", false, AcadVersions.AC1006)]
  public class DXFClasses : DXFSection
  {
    [DXFCode(-1)]
    public DXFItemList<DXFItem> Classes { get; set; }
  }

  [DXFType("SECTION", "TABLES", "ENDSEC", false, AcadVersions.AC1006)]
  public class DXFTables : DXFSection
  {
    [DXFCode(-1)]
    public DXFItemList<DXFTable> Tables { get; set; }

    public DXFTable this[string name] => Tables.Find(name);

    public DXFTable FindOrCreate(string name)
    {
      return FindOrCreateName<DXFTable>(Tables, name, this);
    }
  }

  [DXFType("TABLE", "*", "ENDTAB", false, AcadVersions.AC1006)]
  public class DXFTable : DXFItem
  {
    [DXFCode(2, true, 0)]
    public override string Name
    {
      get => base.Name;
      set => base.Name = value;
    }

    [DXFCode(5, true, 0)]
    public override int Handle
    {
      get => base.Handle;
      set => base.Handle = value;
    }

    [DXFCode(330, true, 0)]
    public override int Owner
    {
      get => base.Owner;
      set => base.Owner = value;
    }

    [DXFCode(100, true, 0)]
    [DefaultValue("AcDbSymbolTable")]
    public string SubClassTable { get; set; }

    [DXFCode(70, true, 0)]
    public int MaxEntries { get; set; }
  }
}
