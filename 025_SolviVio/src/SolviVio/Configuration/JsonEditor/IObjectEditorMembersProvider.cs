/*
 * Supplies the editor members for a member type during schema generation, with the request context
 * and a ResourceManager available to the provider.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Resources;
using SolviVio.Configuration.AdminConfigurations;

namespace SolviVio.Configuration.JsonEditor
{
    public interface IObjectEditorMembersProvider
    {
        IEnumerable<ObjectEditorMember> GetMembers(Type memberType, IConfigurationRequestContext context, ResourceManager resourceManager);
    }
}
