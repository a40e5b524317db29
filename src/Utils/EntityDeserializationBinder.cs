/*
 * Redirects one named type to the executing assembly during deserialization, so data written under
 * another assembly full name still binds to the local type. Other types resolve with the assembly
 * name stored in the data, and Type.GetType returns null for a name it cannot resolve.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Valbevel.RalraVia.Utils
{
    internal sealed class EntityDeserializationBinder : SerializationBinder
    {
        private readonly string _typeName;

        public EntityDeserializationBinder(string typeName)
        {
            _typeName = typeName;
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            var targetAssembly = Assembly.GetExecutingAssembly().FullName;

            if (assemblyName != targetAssembly && typeName == _typeName)
            {
                assemblyName = targetAssembly;
            }

            return Type.GetType($"{typeName}, {assemblyName}");
        }
    }
}
