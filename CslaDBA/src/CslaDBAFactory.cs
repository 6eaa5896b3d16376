/*
 * Finds entity and entity-set types in an assembly by the unqualified name of an interface they
 * implement. It also builds entity sets by calling their public static GetAll or GetBy methods
 * through reflection. Each public Get*Types method passes a fixed interface name to GetTypes,
 * which loads the assembly from a file path and returns the matches ordered by full name. The
 * CreateBy* methods forward to the private CallStatic* helpers, which return null for a null type
 * and convert the invoked result with as, so a result that is not an IEntitySet also comes back as
 * null. GetDatabaseDescriptor reads a serialized descriptor from the type's assembly resources.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Collections;

namespace CslaDBA
{
    public static class CslaDBAFactory
    {
        public static Type[] GetEntitySetTypes(string assemblyNameOrPath)
        {
            return GetTypes(assemblyNameOrPath, "IEntitySet");
        }

        public static Type[] GetBusinessEntitySetTypes(string assemblyNameOrPath)
        {
            return GetTypes(assemblyNameOrPath, "IBusinessEntitySet");
        }

        public static Type[] GetReadOnlyBusinessEntitySetTypes(string assemblyNameOrPath)
        {
            return GetTypes(assemblyNameOrPath, "IReadOnlyBusinessEntitySet");
        }

        public static Type[] GetEntityTypes(string assemblyNameOrPath)
        {
            return GetTypes(assemblyNameOrPath, "IEntity");
        }

        public static Type[] GetBusinessEntityTypes(string assemblyNameOrPath)
        {
            return GetTypes(assemblyNameOrPath, "IBusinessEntity");
        }

        public static Type[] GetReadÓnlyBusinessEntityTypes(string assemblyNameOrPath)
        {
            return GetTypes(assemblyNameOrPath, "IReadOnlyBusinessEntity");
        }

        public static IEntitySet CreateByGetAll(Type type)
        {
            return CallStaticGetAll(type);
        }

        public static IEntitySet CreateByGetAllPaging(Type type, string orderByColumn, int pageNumber, int pageSize)
        {
            return CallStaticGetAllPaging(type, orderByColumn, pageNumber, pageSize);
        }

        /// <summary>
        /// The argument only lets the compiler infer T and its value is never read. The cast goes
        /// from the helper's IEntitySet result to T.
        /// </summary>
        public static T CreateByGetAll<T>(T type) where T : IEntitySet
        {
            return (T)CallStaticGetAll(typeof(T));
        }

        public static T CreateByGetAllPaging<T>(T type, string orderByColumn, int pageNumber, int pageSize) where T : IEntitySet
        {
            return (T)CallStaticGetAllPaging(typeof(T), orderByColumn, pageNumber, pageSize);
        }

        public static IEntitySet CreateByGetBy(Type type, object[] parameterNamesAndValues)
        {
            return CallStaticGetBy(type, parameterNamesAndValues);
        }

        static IEntitySet CallStaticGetAll(Type entitySetType)
        {
            if (entitySetType == null)
                return null;

            // With no target and an empty argument array, InvokeMember binds to a parameterless
            // public static GetAll. If no such method exists, InvokeMember throws
            // MissingMethodException rather than returning null.
            IEntitySet ies = entitySetType.InvokeMember
            (
            "GetAll",			
            BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod,
            null, 
            null, 
            new object[] { }
            ) as IEntitySet;

            return ies;
        }

        static IEntitySet CallStaticGetAllPaging(Type entitySetType, string orderByColumn, int pageNumber, int pageSize)
        {
            if (entitySetType == null)
                return null;

            // This uses the same method name as the unpaged call. The three arguments make the
            // binder choose a GetAll overload that takes an order-by column, a page number and a
            // page size.
            IEntitySet ies = entitySetType.InvokeMember
            (
            "GetAll",
            BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod,
            null,
            null,
            new object[] { orderByColumn, pageNumber, pageSize }
            ) as IEntitySet;

            return ies;
        }


        static IEntitySet CallStaticGetBy(Type entitySetType, object[] parameterNameAndValues)
        {
            if (entitySetType == null)
                return null;

            // The caller's array becomes the argument list element by element, so GetBy is bound
            // by the count and types of those elements.
            IEntitySet ies = entitySetType.InvokeMember
            (
            "GetBy",
            BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod,
            null,
            null,
            parameterNameAndValues
            ) as IEntitySet;

            return ies;
        }

        /// <summary>
        /// Loads the assembly from a file path and keeps types implementing an interface with this
        /// unqualified name, sorted by full type name.
        /// </summary>
        static Type[] GetTypes(string assemblyNameOrPath, string typeName)
        {
            // GetAssemblyName reads the assembly identity from a file, so the argument is used as
            // a path. Assembly.Load then loads the assembly by that identity.
            AssemblyName asn = AssemblyName.GetAssemblyName(assemblyNameOrPath);

            Type[] types = Assembly.Load(asn).GetTypes();

            SortedList<string, Type> list = new SortedList<string, Type>();
            
            foreach (Type type in types)
            {
                // GetInterface matches on the interface name alone, so an interface with that name
                // in any namespace counts.
                Type ientityInterface = type.GetInterface(typeName);

                // Keyed by full name, so matching types with the same simple name in different
                // namespaces are both kept.
                if (ientityInterface != null)
                        list.Add(type.FullName, type);
            }

            Type[] entitySetTypes = new Type[list.Count];

            list.Values.CopyTo(entitySetTypes, 0);

            return entitySetTypes;
        }

        public static DatabaseDescriptor GetDatabaseDescriptor(Type type)
        {
            // The resource base name is the assembly's simple name, a dot, then the type's
            // namespace. For example, assembly Lib with a type in namespace Lib.Model gives
            // Lib.Lib.Model.
            string s = type.Assembly.GetName().Name + "." + type.Namespace;
            System.Resources.ResourceManager resourceManager =
                new System.Resources.ResourceManager(s, type.Assembly);
            // GetObject returns null if the entry is absent and throws
            // MissingManifestResourceException if the resources file itself is missing. A
            // non-byte-array entry makes the cast throw.
            byte[] bytes = (byte[])resourceManager.GetObject("DatabaseDescriptor");

            return DatabaseDescriptor.Load(bytes);
        }
    }
}
