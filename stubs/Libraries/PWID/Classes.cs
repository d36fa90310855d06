// Replacement for the frame application's interface library (PWID.Classes): plain data classes
// and the project-view sort helper.
using System.Collections.Generic;

using PWID.Enumerations;
using PWID.Interfaces;

namespace PWID.Classes
{
    /// <summary>A field-bus protocol: FDT protocol id (a GUID string) and display name. Equal by Id.</summary>
    public class QuaneVelProtocol
    {
        public QuaneVelProtocol(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }

        public override bool Equals(object obj)
        {
            QuaneVelProtocol other = obj as QuaneVelProtocol;
            return other != null && string.Equals(Id, other.Id, System.StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return Id == null ? 0 : Id.ToUpperInvariant().GetHashCode();
        }
    }

    /// <summary>One entry of a DTM menu; entries form a tree through Parent.</summary>
    public class QuaneVelMenuItem
    {
        public QuaneVelMenuItem(object id, QuaneVelMenuItem parent, string caption, bool hasui, string uitypinfo)
        {
            Id = id;
            Parent = parent;
            Caption = caption;
            HasUi = hasui;
            UiTypInfo = uitypinfo;
            Enabled = true;
        }

        public object Id { get; private set; }
        public QuaneVelMenuItem Parent { get; private set; }
        public string Caption { get; private set; }
        public bool Checked { get; set; }
        public bool Enabled { get; set; }
        public bool HasUi { get; private set; }
        public QuaneVelEnumUserinterfaceType UiTyp { get; set; }
        public string UiTypInfo { get; private set; }
    }

    /// <summary>An entry of the host error handler.</summary>
    public class QuaneVelErrorDescriptor
    {
        public QuaneVelErrorDescriptor(IQuaneVelDescriptor source, string description)
        {
            Source = source;
            Description = description;
        }

        public IQuaneVelDescriptor Source { get; private set; }
        public string Description { get; private set; }
    }

    /// <summary>Orders project nodes the way the project view shows them.</summary>
    public static class QuaneVelHelperProjectViewSort
    {
        /// <summary>
        /// Returns a new list; the given list is not changed. ByProjectTree keeps the order of the
        /// project tree, in which the project's own lists already are.
        /// </summary>
        public static IList<IQuaneVelProjectNode> GetSortedList(QuaneVelEnumProjectViewSort sorttype, IList<IQuaneVelProjectNode> nodelist)
        {
            return new List<IQuaneVelProjectNode>(nodelist);
        }
    }
}
