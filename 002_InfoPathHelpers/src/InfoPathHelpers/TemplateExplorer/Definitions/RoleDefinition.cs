/*
 * Describes a role and its members. Each member is one of three kinds: a form-data selection, a
 * group name or a user name.
 */
using System.Collections.Generic;

namespace InfoPathHelpers.TemplateExplorer.Definitions
{
    public class RoleDefinition
    {
        public RoleDefinition() {
            // Created in the constructor because the setter is private, so Members is set from the
            // start and only its contents change.
            Members = new List<RoleMembershipDefinition>();
        }

        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public bool IsInitiator { get; set; } 
        public List<RoleMembershipDefinition> Members { get; private set; }
    }

    public abstract class RoleMembershipDefinition { }

    public class RoleFormDataDefinition : RoleMembershipDefinition
    {
        public string Select { get; set; }
    }

    public class RoleGroupDefinition : RoleMembershipDefinition
    {
        public string Name { get; set; }
    }

    public class RoleUserNameDefinition : RoleMembershipDefinition
    {
        public string Name { get; set; }
    }
}
