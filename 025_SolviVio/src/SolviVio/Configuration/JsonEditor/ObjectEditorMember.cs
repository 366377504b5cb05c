using System;
using System.Collections.Generic;
using System.Reflection;

namespace SolviVio.Configuration.JsonEditor
{
    /// <summary>
    /// Encapsulates an object that was constructed to mimic a member that has a <see cref="JsonConfEditorObjectEditorAttribute"/> attribute.
    /// </summary>
    public class ObjectEditorMember
    {
        /// <summary>
        /// The <see cref="MemberInfo.Name"/>, or <see cref="JsonConfEditorObjectEditorAttribute.NameOverride"/>.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// A <see cref="List{T}"/> of <see cref="Attribute"/>s of the <see cref="ObjectEditorMember"/>.
        /// </summary>
        public List<Attribute> Attributes { get; set; }  = new List<Attribute>();
    }
}
