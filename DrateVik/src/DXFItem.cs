/*
 * Converts DXF group-code tokens to and from objects using reflection. Properties marked with
 * DXFCodeAttribute name the group code they hold, and a class-level DXFTypeAttribute gives the
 * item's type name, optional item name and terminator. Read walks the reader's token stream
 * recursively, chooses a class from the assembly-wide type map, fills its properties through
 * FillStruct and adds child items to the property tagged with code -1. Tokenize rebuilds an item's
 * Tokens from its properties through TokenizeStruct and TokenizeElement. Write emits Tokens as
 * they stand, so they must first come from Read or Tokenize. The per-type property cache and the
 * handle counter are static and shared by every instance.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using QuavaFen;

namespace DrateVik
{
    [TypeConverter(typeof(DXFItemConverter))]
    public class DXFItem
    {
        /// <summary>
        /// Shared counter for new handles; each constructed item takes the current value and
        /// advances it, so handles follow construction order across all item types.
        /// </summary>
        public static int NextHandle = 1;

        /// <summary>
        /// Subclasses with a plain type attribute take their TypeName, Version and optional Name
        /// from it. A type name containing ':' is a parent-scoped pattern used only by Read's
        /// lookup, so such classes, like classes without the attribute, start as "UNKNOWN".
        /// </summary>
        public DXFItem()
        {
            Handle = NextHandle++;
            var typeAttr = GetType().GetCustomAttribute<DXFTypeAttribute>();

            if (typeAttr != null && !typeAttr.TypeName.Contains(":")) 
            {
                TypeName = typeAttr.TypeName;
                if (!String.IsNullOrEmpty(typeAttr.ItemName)) Name = typeAttr.ItemName;
                Version  = typeAttr.Version;
            }else
            {
                TypeName = "UNKNOWN";
                Version = AcadVersions.AC1006;
            }

            var clslist = GetTypeAttrMap(GetType());
            // Properties with a DefaultValueAttribute start at that value; the child-list property
            // (code -1) gets a fresh instance from its first constructor, called with no
            // arguments, so it is never null after construction.
            for (int i = 0; i < clslist.Count; i++)
            {
                var propData = clslist[i];
                if (propData.defValue != null)
                    propData.pi.SetValue(this, clslist[i].defValue, null);
                else if( propData.codeAttr.Code == -1 )
                     propData.pi.SetValue(this, propData.pi.PropertyType.GetConstructors()[0].Invoke(new object[] { }), null);
            }      
        }

        /// <summary>
        /// Caches the ordered property map per runtime type, so the reflection scan in
        /// GetTypeAttrMap runs once per type.
        /// </summary>
        internal static Dictionary<Type, List<ItemPropData>> DictCache = new Dictionary<Type, List<ItemPropData>>();

        internal static List<DXFTypeAttribute> _ItemTypeMap;

        /// <summary>
        /// Built lazily on first use from every exported type of this assembly that carries a
        /// DXFTypeAttribute. Each attribute instance is given its class through ItemType so Read
        /// and FindOrCreateName can instantiate it. Only the first attribute of a type is used.
        /// </summary>
        internal static List<DXFTypeAttribute> ItemTypeMap
        {
            get
            {
                if (_ItemTypeMap == null)
                {
                    _ItemTypeMap = new List<DXFTypeAttribute>();

                    var ExecAssembly = Assembly.GetExecutingAssembly();

                    var AllTypes = ExecAssembly.GetExportedTypes();

                    foreach (var t in AllTypes)
                    {
                        var typeAttrs = t.GetCustomAttributes(typeof(DXFTypeAttribute), false) as DXFTypeAttribute[];

                        if (typeAttrs != null && typeAttrs.Length > 0)
                        {
                            typeAttrs[0].ItemType = t;
                            _ItemTypeMap.Add(typeAttrs[0]);
                        }
                    }
                }

                return _ItemTypeMap;
        }
        }
        /// <summary>
        /// Registers expandable property-grid display for lists of items once, before any instance
        /// or static member is used.
        /// </summary>
        static DXFItem()
        {
            ExpandableTypeDescriptionProvider<List<DXFItem>>.AddProvider(false);
        }

        [Editor(typeof(NullEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [TypeConverter(typeof(CustomExpandableObjectConverter))]
        public List<DXFToken> TokensList
        {
            get
            {
                // Returns a copy, so callers cannot change the live token list through this
                // property.
                if (Tokens != null) return new List<DXFToken>( Tokens);
             
                return null;
            }
        }

        public DXFItem Parent { get; internal set; }

        /// <summary>
        /// Follows Parent links to the top item; the result is null if that top item is not a
        /// DXFSections.
        /// </summary>
        public DXFSections Root
        {
            get
            {
                DXFItem i = this;

                while ( i != null)
                {
                    if (i.Parent == null)
                        return i as DXFSections;

                    i = i.Parent;
                }

                return null;
            }
        }

        public LList<DXFToken> Tokens;

        public virtual string Name { get; set; }
        public virtual int Handle { get; set; }
        public virtual int Owner { get; set; }

        public string TypeName { get; set; }

        public virtual AcadVersions Version { get; set; }

        /// <summary>
        /// General purpose Tag
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// Returns 0 for sections and -1 for types that map no property to code 5. Otherwise it
        /// returns Handle, so Owner values written by the FindOrCreate helpers depend on the
        /// owner's type.
        /// </summary>
        public int GetHandle()
        {
            if (this is DXFSection) return 0;

            var handleProp = GetTypeAttrMap(this.GetType()).FirstOrDefault(pd => pd.codeAttr.Code == 5);

            if (handleProp != null)
                return Handle;

            return -1;
        }

        protected static T FindOrCreateName<T>(DXFItemList<T> list, string name, DXFItem owner)
            where T : DXFItem
        {
            // Lookup by name comes first, so repeated calls with the same name return the same
            // instance.
            var item = list.Find(name);

            if (item == null)
            {
                // The class is chosen by its attribute's ItemName, compared case-insensitively. A
                // name with no registered class, or one whose class is not a T, throws instead of
                // creating a generic item.
                var category = ItemTypeMap.Find(a => String.Compare(a.ItemName, name, true) == 0);

                if (category == null || !typeof(T).IsAssignableFrom(category.ItemType))
                    throw new ArgumentException("name");

                item = (T)Activator.CreateInstance(category.ItemType);
                item.Owner = owner.GetHandle();

                // Name is assigned only after the item is added to the list, with the owner passed
                // as its parent.
                list.Add(item, owner);
                item.Name = name;
            }

            return item;
        }

        /// <summary>
        /// Same lookup as FindOrCreateName, except that a missing item is always created as T
        /// itself, whatever the name.
        /// </summary>
        protected static T FindOrCreateType<T>(DXFItemList<T> list, string name, DXFItem owner)
            where T : DXFItem
        {
            var item = list.Find(name);

            if (item == null)
            {
                item = (T)Activator.CreateInstance(typeof(T));
                item.Owner = owner.GetHandle();
                list.Add(item, owner);
                item.Name = name;
            }

            return item;
        }

        /// <summary>
        /// Lists only properties carrying DXFCodeAttribute, together with their
        /// DefaultValueAttribute value, in the order FillStruct expects tokens and TokenizeStruct
        /// emits them.
        /// </summary>
        internal static List<ItemPropData> GetTypeAttrMap(Type type)
        {
            if (DictCache == null)
                DictCache = new Dictionary<Type, List<ItemPropData>>();

            List<ItemPropData> list;

            if (!DictCache.TryGetValue(type, out list))
            {

                list = new List<ItemPropData>();
                var lst = new List<ItemPropData>();

                Type prev_type = null;

                foreach (var pi in type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    // Each consecutive run of properties with the same declaring type is inserted
                    // at the front as a block. Runs that reflection lists later therefore come
                    // first; when derived members are listed before inherited ones, base-class
                    // codes lead the map.
                    if( prev_type != pi.DeclaringType)
                    {
                        if (lst.Count > 0)
                        {
                            list.InsertRange(0, lst);
                            lst.Clear();
                        }

                        prev_type = pi.DeclaringType;
                    }

                    var codes = (DXFCodeAttribute[])pi.GetCustomAttributes(typeof(DXFCodeAttribute), true);

                    if (codes != null && codes.Length != 0)
                    {
                        var defs = (DefaultValueAttribute[])pi.GetCustomAttributes(typeof(DefaultValueAttribute), true);
                        object defval = null;
                        if (defs != null && defs.Length != 0)
                            defval = defs[0].Value;

                        lst.Add(new ItemPropData(codes[0], pi, defval));

                        // A child-list property type is registered for expandable display as a
                        // closed generic ExpandableTypeDescriptionProvider over that property
                        // type.
                        if (codes[0].Code == -1)
                            TypeDescriptor.AddProvider( Activator.CreateInstance(typeof( ExpandableTypeDescriptionProvider<int>).GetGenericTypeDefinition().MakeGenericType(new Type[] { pi.PropertyType})) as TypeDescriptionProvider, pi.PropertyType);
                    }
                }

                if (lst.Count > 0)
                    list.InsertRange(0, lst);

                DictCache.Add(type, list);
            }

            return list;
        }

        /// <summary>
        /// Reads one value starting at t and advances t past the tokens it consumed. Vectors are
        /// read from consecutive coordinate tokens, reference types other than string are read as
        /// nested structures, and any other value takes exactly one token.
        /// </summary>
        internal static object Element(IDXFReader rdr, Type type, ref DXFToken t)
        {
            if (type == typeof(Vector2) || type == typeof(Vector3))
            {
                var p = DXFToken.Vector(ref t, type == typeof(Vector2) ? 2 : 3);

                if (type == typeof(Vector3))
                    return p;

                return (Vector2)p;
            }
            else if (type.IsClass && type != typeof(String))
            {
                return FillStruct(rdr, type, ref t);
            }

            object ret = t.Value;
            t = t.Next;
            return ret;
        }

        /// <summary>
        /// Returns null when no field of a non-item structure matched, which ends array reading in
        /// the other FillStruct.
        /// </summary>
        internal static object FillStruct(IDXFReader rdr, Type type, ref DXFToken start)
        {
            object o = Activator.CreateInstance(type);

            if (!FillStruct(rdr, o, ref start))
                return null;

            return o;
        }

        /// <summary>
        /// Assigns tokens to the mapped properties in stream order. Codes with no matching property
        /// are skipped, and reading stops at the first code whose properties are all filled. For
        /// example, with properties coded 1 (string) and 40, tokens 1, 40, 1 fill both, then stop
        /// on the second 1. start is left there for the caller.
        /// </summary>
        internal static bool FillStruct(IDXFReader rdr, object o, ref DXFToken start)
        {
            var type = o.GetType();

            var clslist = GetTypeAttrMap(type);

            bool[] assigned = new bool[clslist.Count];

            var t = start;

            while (t != null)
            {
                ItemPropData pd = null;

                int j = 0;
                bool found = false;
                for (; ; )
                {
                    // Searches onward from j, so a type with several properties sharing one code
                    // fills them in map order as that code repeats.
                    j = clslist.FindIndex(j, (i) => i.codeAttr.Code == t.Code);
                    if (j < 0)
                        break;

                    found = true;

                    if (!assigned[j])
                        break;

                    j++;
                }

                // j is -1 here only when no unassigned property has this code.
                if (j >= 0)
                    pd = clslist[j];

                if (pd == null)
                {
                    // The code belongs to this structure but every matching slot is already
                    // filled, so the token starts the next structure.
                    if (found)
                        break;

                    //skip unknown codes
                    t = t.Next;
                    continue;
                }

                assigned[j] = true;

                dynamic v;

                if (pd.pi.PropertyType.IsArray)
                {
                    var element = pd.pi.PropertyType.GetElementType();

                    List<object> l = new List<object>();
                    int count = int.MaxValue;

                    // A count code limits the array to the count already read into that property;
                    // without one, reading runs while the same code repeats.
                    if (pd.codeAttr.CountCode != 0)
                        count = (int)clslist.Find(i => i.codeAttr.Code == pd.codeAttr.CountCode).pi.GetValue(o, null);

                    while (count-- > 0 && t != null && t.Code == pd.codeAttr.Code)
                    {
                        var k = Element(rdr, element, ref t);
                        if (k == null)
                            break;
                        l.Add(k);
                    }

                    // Builds the array through its single-length constructor and fills it
                    // dynamically, so element values convert to the array's element type.
                    v = pd.pi.PropertyType.GetConstructors()[0].Invoke(new object[] { l.Count });

                    for (int idx = 0; idx < l.Count; idx++)
                        v[idx] = (dynamic)l[idx];
                }
                else
                {
                    v = Element(rdr, pd.pi.PropertyType, ref t);
                }

                // Code 100 properties hold the expected subclass marker from construction. A
                // different marker in the stream is reported to the reader but still overwrites
                // the property.
                if (pd.codeAttr.Code == 100)
                {
                    string p = (string)pd.pi.GetValue(o);
                    if (p != (string)v)
                        rdr.OnError("SubClass mismatch", t);
                }
                pd.pi.SetValue(o, v, null);

                // start moves only after an assignment, so skipped unknown codes after the last
                // match are not counted as consumed.
                start = t;
            }

            // Nested structures that matched nothing report failure. Items always succeed, even
            // with no tokens matched.
            if (!typeof(DXFItem).IsAssignableFrom(type))
                if (Array.FindIndex(assigned, f => f) < 0)
                    return false;

            // Defaults apply only to properties the stream did not supply.
            for (int j = 0; j < clslist.Count; j++)
            {
                if ( !assigned[j] && clslist[j].defValue != null)
                    clslist[j].pi.SetValue(o, clslist[j].defValue, null);
            }

            return true;
        }

        /// <summary>
        /// Returns the value of the property mapped to code -1 as an item sequence, or null when
        /// the type has no such property.
        /// </summary>
        protected IEnumerable<DXFItem> GetChildList()
        {
            var pd = GetTypeAttrMap(GetType()).Find(a => a.codeAttr.Code == -1);

            if (pd == null)
                return null;

            return pd.pi.GetValue(this, null) as IEnumerable<DXFItem>;
        }

        /// <summary>
        /// Get a recursive list of this DXFItem and every child of it
        /// </summary>
        public IEnumerable<DXFItem> AllItems()
        {
            // Pre-order and lazy: the item comes before its children, and each child is fully
            // expanded before its next sibling.
            yield return this;

            var children = GetChildList();
            if (children != null)
            {
                foreach (var child in children)
                {
                    foreach (var aitem in child.AllItems())
                    {
                        yield return aitem;
                    }
                }
            }
        }
        /// <summary>
        /// Append the DXFToken(s) for a value to the Tokens of this DXFItem
        /// </summary>
        public void Put(int code, object v)
        {
            // Vectors spread over codes stepping by 10; for code 10 a Vector3 writes tokens 10, 20
            // and 30. Tokens must already exist, as after Tokenize resets it.
            if (v is Vector2)
            {
                Vector2 p = (Vector2)v;
                Tokens.AddLast(new DXFToken(code, p.x));
                Tokens.AddLast(new DXFToken(code + 10, p.y));
            }
            else if (v is Vector3)
            {
                Vector3 p = (Vector3)v;
                Tokens.AddLast(new DXFToken(code, p.x));
                Tokens.AddLast(new DXFToken(code + 10, p.y));
                Tokens.AddLast(new DXFToken(code + 20, p.z));
            }
            else
            {
                Tokens.AddLast(new DXFToken(code, v));
            }
        }

        /// <summary>
        /// Writes one value into item's Tokens. A field that is not required is omitted when it
        /// equals the mapped default, the code's default from DXFToken.DefaultValueOfCode, or a
        /// zero vector. Nested reference types are flattened into the same item.
        /// </summary>
        internal static void TokenizeElement(object o, Type type, DXFItem item, ItemPropData pd )
        {
            if (type == typeof(Vector3))
            {
                if (!pd.codeAttr.Required)
                {
                    if (((Vector3)o).IsZero)
                        return;
                }
                item.Put(pd.codeAttr.Code, o);
            }
            else if (type == typeof(Vector2))
            {
                if (!pd.codeAttr.Required)
                {
                    if (((Vector2)o).IsZero)
                        return;
                }
                item.Put(pd.codeAttr.Code, o);
            }
            else if (type.IsClass && type != typeof(string))
            {
                TokenizeStruct(o, item);
            }
            else
            {
                if (!pd.codeAttr.Required)
                {
                    if (pd.defValue != null && pd.defValue.Equals(o))
                        return;

                    // Generic types skip the per-code default check; only a DefaultValueAttribute
                    // can suppress them.
                    if (!type.IsGenericType && o.Equals(DXFToken.DefaultValueOfCode(pd.codeAttr.Code)))
                    {
                        return;
                    }
                }

                item.Put(pd.codeAttr.Code, o);
            }
        }

        /// <summary>
        /// Emits o's fields in property-map order. Child items are not written into item's tokens;
        /// each child is tokenized into its own Tokens for Write to emit after its parent.
        /// </summary>
        internal static void TokenizeStruct(object o, DXFItem item)
        {
            var clslist = GetTypeAttrMap(o.GetType());

            foreach (var pd in clslist)
            {
                dynamic v = pd.pi.GetValue(o, null);

                if (v != null)
                {
                    if (pd.codeAttr.Code == -1)
                    {
                        // Child and array counts are written after the count field's token may
                        // already have been emitted, so they are patched back into it.
                        BackFillCount(item, o, clslist, pd.codeAttr.CountCode, v.Count);

                        foreach (DXFItem i in v)
                        {
                            i.Tokenize();
                        }
                    }
                    else
                    {
                        if (pd.pi.PropertyType.IsArray)
                        {
                            var elementType = pd.pi.PropertyType.GetElementType();
                            int len = v.Length;

                            if (pd.codeAttr.CountCode != 0)
                                BackFillCount(item, o, clslist, pd.codeAttr.CountCode, len);

                            for (int j = 0; j < len; j++)
                                TokenizeElement(v[j], elementType, item, pd);
                        }
                        else
                        {
                            TokenizeElement(v, pd.pi.PropertyType, item, pd);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores count in o's count property, then searches backwards from the last token for the
        /// most recent token with that code and overwrites its value. If no such token exists, only
        /// the property changes.
        /// </summary>
        private static void BackFillCount(DXFItem item, object o, List<ItemPropData> pdlist, int countCode, int count)
        {
            if (countCode == 0)
                return;
            pdlist.Find(i => i.codeAttr.Code == countCode).pi.SetValue(o, count, null);

            var t = item.Tokens.Last;

            while (t != null)
            {
                if (t.Code == countCode)
                    break;
                t = t.Previous;
            }

            if (t != null)
                t.Value = count;
        }

        /// <summary>
        /// Reads one item and, recursively, its children. With no parent it builds the root
        /// DXFSections. Otherwise it consumes the item's code-0 token as its type name. Tokens are
        /// collected up to the next code-0 token; the first code-2 value becomes the item name.
        /// </summary>
        public static DXFItem Read(IDXFReader rdr, DXFItem parent)
        {
            List<DXFToken> tokens = new List<DXFToken>();

            string typeName = null;
            string itemName = null;
            DXFItem item = null;

            DXFTypeAttribute tAttr = null;

            ItemPropData children = null;

            if (parent == null)
            {
                item = new DXFSections();
                tAttr = Reflection2.GetCustomAttribute<DXFTypeAttribute>(item.GetType());
                typeName = tAttr.TypeName;
                children = GetTypeAttrMap(item.GetType()).Find(i => i.codeAttr.Code == -1);
            }
            else
            {
                // get (code 0)
                DXFToken tt = rdr.NextToken();
                typeName = (string)tt.Value;
                tokens.Add(tt); // 0
            }

            while (true)
            {
                DXFToken t = rdr.PeekToken();

                // At the end of the stream the item is returned as it stands, which for a non-root
                // call is still null if no later code-0 token appeared.
                if (t == null)
                    break;

                if ( t.Code != 0  )
                {
                    if (itemName == null && t.Code == 2)
                        itemName = (string)t.Value;

                    tokens.Add(rdr.NextToken());
                    continue;
                }

                #region item==null

                if (item == null)
                { 
                    foreach (var map in ItemTypeMap)
                    {
                        // A "PARENT:NAME" entry matches by the parent's type name and name, with
                        // "*" matching any name. It does not end the search, so a later matching
                        // entry can still replace it.
                        if (map.TypeName.Contains(":"))
                        {
                            if (parent != null)
                            {
                                var p = map.TypeName.Split(':');

                                if ((String.Compare(p[0], parent.TypeName, true) == 0) &&
                                     (p[1] == "*" || String.Compare(p[1], parent.Name, true) == 0))
                                {
                                    tAttr = map;
                                }
                            }
                            continue;
                        }
                        else if (String.Compare(map.TypeName, typeName, true) == 0)
                        {
                            // An entry with no item name, or with the same name, ends the search.
                            // A "*" entry is kept only as a fallback for later entries to
                            // override.
                            if (String.IsNullOrEmpty(map.ItemName) || String.Compare(map.ItemName, itemName, true) == 0)
                            {
                                tAttr = map;
                                break;
                            }

                            if( map.ItemName == "*")
                                tAttr = map;
                        }
                    }

                    // An unmatched type becomes DXFUnknown. Name and TypeName come from the
                    // stream, replacing the constructor's values, and the collected tokens fill
                    // the properties.
                    item = (DXFItem)Activator.CreateInstance(tAttr == null ? typeof(DXFUnknown) : tAttr.ItemType);
                    item.Tokens = new LList<DXFToken>(tokens);
                    item.Name = itemName;
                    item.TypeName = typeName;

                    var tt = item.Tokens.First;

                    FillStruct(rdr, item, ref tt);

                    children = GetTypeAttrMap(item.GetType()).Find(i => i.codeAttr.Code == -1);
                }
                #endregion

                // Without a terminator, an item has no children; the code-0 token just peeked
                // belongs to the caller.
                if (tAttr == null || String.IsNullOrEmpty(tAttr.Terminator))
                    return item;

                if (String.Compare(t.Value, tAttr.Terminator, true) == 0)
                {
                    // A terminator marked as an item stays in the stream, so the parent's loop
                    // reads it as its next child.
                    if (!tAttr.TerminatorIsItem)
                        rdr.NextToken();

                    return item;
                }

                // Every other code-0 token starts a child item, added only if the child-list
                // indexer type accepts its class.
                dynamic newItem = Read(rdr, item);

                if (children != null)
                {
                    dynamic lst = children.pi.GetValue(item, null);

                    if (!children.pi.PropertyType.GetProperty("Item").PropertyType.IsAssignableFrom((newItem.GetType())))
                    {
                        rdr.OnError(String.Format( Conversion.InvariantCulture, "unexpected item type [{0}]", t.Value), t);
                    }
                    else
                        lst.Add(newItem, item);
                }
                else
                    rdr.OnError(String.Format(Conversion.InvariantCulture, "unexpected item type [{0}]", t.Value), t);
            }

            return item;
        }

        /// <summary>
        /// Resets Tokens and writes the code-0 type token, except for the ROOT item, then the
        /// mapped properties. Children are tokenized through the code -1 property.
        /// </summary>
        public virtual void Tokenize()
        {
            Tokens = new LList<DXFToken>();

            if (TypeName != "ROOT")
                Put(0, TypeName);

            TokenizeStruct(this,this);
        }

        /// <summary>
        /// Emits the item's own tokens, then its children depth-first, then the type's terminator
        /// as a code-0 token unless the terminator is itself an item.
        /// </summary>
        public void Write(IDXFWriter dxf)
        {
            foreach (var t in Tokens)
                t.Write(dxf);

            var children =GetChildList();

            if (children != null )
            {
                foreach (DXFItem i in children)
                {
                    i.Write(dxf);
                }
            }

            var typeAttr = Reflection2.GetCustomAttribute<DXFTypeAttribute>(GetType());

            if( typeAttr != null && !typeAttr.TerminatorIsItem && !String.IsNullOrEmpty(typeAttr.Terminator))
                new DXFToken(0, typeAttr.Terminator).Write(dxf);
        }

        protected virtual void OnCreate(IDXFReader rdr)
        {
        }

        #region Overrides

        /// <summary>
        /// Shows the type name and item name, for example "LINE: " when Name is empty.
        /// </summary>
        public override string ToString()
        {
            return TypeName + ": " + Name;
        }
        #endregion
    }
}
