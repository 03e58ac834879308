// Stand-in for nopCommerce's Nop.Data mapping, written from the plug-in's calls.
using System.Reflection;
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Nop.Core;
using Nop.Core.Infrastructure;

namespace Nop.Data.Mapping
{
    /// <summary>Table and column names that differ from the entity and property names.</summary>
    public partial interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }

        Dictionary<(Type, string), string> ColumnName { get; }
    }

    public static partial class NameCompatibilityManager
    {
        private static readonly Lazy<INameCompatibility[]> _compatibilities = new(() =>
            TypeFinder.FindClassesOfType<INameCompatibility>().Select(type => (INameCompatibility)Activator.CreateInstance(type)).ToArray());

        public static string GetTableName(Type type) =>
            _compatibilities.Value.Select(item => item.TableNames.GetValueOrDefault(type)).FirstOrDefault(name => name != null) ?? type.Name;

        public static string GetColumnName(Type type, string propertyName) =>
            _compatibilities.Value.Select(item => item.ColumnName.GetValueOrDefault((type, propertyName))).FirstOrDefault(name => name != null) ?? propertyName;

        /// <summary>The properties stored as columns: public, writable and of a simple type; enum-typed ones are not.</summary>
        public static IEnumerable<PropertyInfo> GetColumns(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.CanWrite && property.CanRead && IsSimple(property.PropertyType));

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return !type.IsEnum && (type.IsPrimitive || type == typeof(string) || type == typeof(decimal)
                || type == typeof(DateTime) || type == typeof(Guid) || type == typeof(byte[]));
        }
    }

    /// <summary>Maps every entity to its table for linq2db the same way the migrations create it.</summary>
    public partial class NopMetadataReader : IMetadataReader
    {
        public MappingAttribute[] GetAttributes(Type type) =>
            typeof(BaseEntity).IsAssignableFrom(type) ? [new TableAttribute(NameCompatibilityManager.GetTableName(type))] : [];

        public MappingAttribute[] GetAttributes(Type type, MemberInfo memberInfo)
        {
            if (!typeof(BaseEntity).IsAssignableFrom(type) || memberInfo is not PropertyInfo property)
                return [];

            if (!NameCompatibilityManager.GetColumns(type).Any(column => column.Name == property.Name))
                return [new NotColumnAttribute()];

            var column = new ColumnAttribute(NameCompatibilityManager.GetColumnName(type, property.Name));
            return property.Name == nameof(BaseEntity.Id)
                ? [column, new PrimaryKeyAttribute(), new IdentityAttribute()]
                : [column];
        }

        public MemberInfo[] GetDynamicColumns(Type type) => [];

        public string GetObjectID() => nameof(NopMetadataReader);
    }
}
