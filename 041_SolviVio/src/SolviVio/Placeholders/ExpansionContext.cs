/*
 * ExpansionContext<T> is an abstract typed list that implements IList<T> by delegating to a
 * protected List<T>. Insert, Add and the indexer setter pass each item through AssertValidItem
 * first, so subclasses can replace or reject items. Subclasses supply the context type, the text,
 * UniqueValues and Clone. The static ExpansionContext class maps M-Files data types and property
 * definitions to an ExpansionContextType, and Factory turns that type into a context instance. A
 * typical path is a PropertyDef through GetExpansionTypeForPropertyDef into Factory, after which
 * values are added to the returned context.
 */
using SolviVio.Configuration.Placeholders;
using MFilesAPI;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// Generic implementation of an expansion list.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [Serializable]
    public abstract class ExpansionContext<T>
        : IList<T>
        , IExpansionContext
    {
        public abstract ExpansionContextType ContextType { get; }

        /// <summary>
        /// Returns the type of items contained in this context.
        /// </summary>
        public Type Type { get { return typeof(T); } }

        public abstract string Text { get; }

        //
        // IList implemenation, all calls should be handled through this underlying list.
        // 

        protected List<T> List { get; set; }

        public ExpansionContext()
        {
            // The list starts empty; the setter is protected, so derived classes may swap in their
            // own list.
            this.List = new List<T>();
        }

        /// <summary>
        /// The default accepts the item unchanged. An override may return a replacement or null; a
        /// null result makes Insert, Add and the indexer setter drop the item without an exception.
        /// When T is a value type, the null checks never match and every item is stored.
        /// </summary>
        public virtual T AssertValidItem(T item)
        {
            return item;
        }

        /// <summary>
        /// The items are returned only when T is assignable to T2. For example, with T = string,
        /// asking for object yields the items, but asking for int yields null rather than an empty
        /// sequence, so callers must check for null.
        /// </summary>
        public virtual IEnumerable<T2> SafeCast<T2>()
        {
            if (typeof(T2).IsAssignableFrom(typeof(T)))
                return this.Cast<T2>();
            else
                return null;
        }

        public int IndexOf(T item) { return this.List.IndexOf(item); }

        public void Insert(int index, T item)
        {
            item = this.AssertValidItem(item);
            // A rejected item is skipped silently, so the positions of the existing items are left
            // unshifted.
            if (item == null)
                return;

            this.List.Insert(index, item);
        }

        public void RemoveAt(int index) { this.List.RemoveAt(index); }

        public T this[int index]
        {
            get { return this.List[index]; }
            set
            {
                var newItem = this.AssertValidItem(value);
                // On rejection the element already stored at index is kept.
                if (newItem == null)
                    return;

                this.List[index] = newItem;
            }
        }

        public virtual void Add(T item)
        {
            item = this.AssertValidItem(item);
            if (item == null)
                return;

            this.List.Add(item);
        }

        public virtual void Clear()
        {
            this.List.Clear();
        }

        public virtual bool Contains(T item)
        {
            return this.List.Contains(item);
        }

        public virtual void CopyTo(T[] array, int arrayIndex)
        {
            this.List.CopyTo(array, arrayIndex);
        }

        public virtual int Count { get { return this.List.Count; } }

        public virtual bool IsReadOnly { get { return false; } }

        public virtual bool Remove(T item)
        {
            return this.List.Remove(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this.List.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.List.GetEnumerator();
        }

        /// <summary>
        /// Each implementation returns a new context instead of changing this one.
        /// </summary>
        public abstract IExpansionContext UniqueValues();
        public abstract IExpansionContext Clone();
    }

    public static class ExpansionContext
    {

        /// <summary>
        /// Single-line and multi-line text both map to Text, and single-select and multi-select
        /// lookups both map to ValueListItem. Any other data type yields None. The data type alone
        /// cannot show whether a lookup targets a real object type; GetExpansionTypeForPropertyDef
        /// adds that check.
        /// </summary>
        public static ExpansionContextType GetExpansionTypeForDataType(MFDataType dataType)
        {
            switch (dataType)
            {
                case MFDataType.MFDatatypeText:
                case MFDataType.MFDatatypeMultiLineText:
                    return ExpansionContextType.Text;

                case MFDataType.MFDatatypeInteger:
                    return ExpansionContextType.Integer;

                case MFDataType.MFDatatypeFloating:
                    return ExpansionContextType.Float;

                case MFDataType.MFDatatypeBoolean:
                    return ExpansionContextType.Boolean;

                case MFDataType.MFDatatypeTimestamp:
                    return ExpansionContextType.Timestamp;

                case MFDataType.MFDatatypeDate:
                    return ExpansionContextType.Date;

                case MFDataType.MFDatatypeTime:
                    return ExpansionContextType.Time;

                case MFDataType.MFDatatypeLookup:
                case MFDataType.MFDatatypeMultiSelectLookup:
                    return ExpansionContextType.ValueListItem;

                default:
                    return ExpansionContextType.None;
            }

        }


        public static ExpansionContextType GetExpansionTypeForPropertyDef(Vault vault, PropertyDef propDef)
        {
            if (vault == null)
                throw new ArgumentNullException(nameof(vault));
            if (propDef == null)
                throw new ArgumentNullException(nameof(propDef));

            // Differentiate between real object types and object types representing value lists
            if (propDef.DataType == MFDataType.MFDatatypeLookup || propDef.DataType == MFDataType.MFDatatypeMultiSelectLookup)
            {
                // The built-in Users and User Groups lists are answered without a vault call.
                if (propDef.ValueList == (int)MFBuiltInValueList.MFBuiltInValueListUsers)
                    return ExpansionContextType.ValueListItem;

                if (propDef.ValueList == (int)MFBuiltInValueList.MFBuiltInValueListUserGroups)
                    return ExpansionContextType.ValueListItem;

                // Each call for a lookup to any other list makes one vault request to read the
                // value list.
                var vl = vault.ValueListOperations.GetValueList(propDef.ValueList);

                if (vl.RealObjectType == true)
                    return ExpansionContextType.Object;
                else
                    return ExpansionContextType.ValueListItem;
            }
            // Property definitions that are not lookups fall back to the plain data-type mapping.
            return GetExpansionTypeForDataType(propDef.DataType);
        }

        /// <summary>
        /// Creates a context instance based on a requested enum type.
        /// </summary>
        /// <param name="expansionType">The type of action to perform.</param>
        /// <returns>Context instance or <b>null</b> if none matches.</returns>
        public static IExpansionContext Factory(ExpansionContextType expansionType)
        {
            // Each matched type gets a new instance per call. Any other value returns the shared
            // None instance, not a fresh object.
            switch (expansionType)
            {
                case ExpansionContextType.Object:
                    return new ObjectContext();

                case ExpansionContextType.Text:
                    return new TextContext();

                case ExpansionContextType.ValueListItem:
                    return new ValueListItemContext();

                case ExpansionContextType.Integer:
                    return new IntegerContext();

                case ExpansionContextType.Float:
                    return new FloatContext();

                case ExpansionContextType.Boolean:
                    return new BooleanContext();

                case ExpansionContextType.Timestamp:
                    return new TimestampContext();

                case ExpansionContextType.Date:
                    return new DateContext();

                case ExpansionContextType.Time:
                    return new TimeContext();

                default:
                    return None;
            }
        }

        /// <summary>
        /// Represents no current expanseion context, i.e. nothing generated at that moment.
        /// <para>
        /// Since current implementation does not differentiate between an initial context and no context this
        /// "flags" that context is no context.
        /// </para>
        /// </summary>
        public static readonly IExpansionContext None = NoContext.Instance;
    }

}
