/*
 * A model object that is kept in Revit extensible storage: it names the schema of its current
 * version, writes itself into a new entity and fills itself from a stored one.
 */
using System;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Valbevel.RalraVia.Model
{
    public interface IEntityElement
    {
        Guid SchemaGuid { get; }

        Entity CreateExtensibleStorage();

        bool UpdateFromExtensibleStorage(Entity entity);
    }
}
