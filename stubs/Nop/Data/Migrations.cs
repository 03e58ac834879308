// Stand-in for nopCommerce's Nop.Data migrations (FluentMigrator with the Postgres runner), written from the plug-in's calls.
using System.Globalization;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Runner;
using Nop.Core;
using Nop.Data.Extensions;
using Nop.Data.Mapping;

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    /// <summary>A migration whose version is its creation date.</summary>
    public partial class NopMigrationAttribute : MigrationAttribute
    {
        /// <summary>
        /// nopCommerce's migration attribute accepts several date formats, but this stub parses
        /// only yyyy/MM/dd HH:mm:ss:fffffff and throws FormatException for any other string.
        /// </summary>
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }
    }

    public partial interface IMigrationManager
    {
        /// <summary>Applies the assembly's migrations of the process type that are not applied yet, oldest first.</summary>
        void ApplyUpMigrations(Assembly assembly, MigrationProcessType migrationProcessType = MigrationProcessType.Installation);

        /// <summary>Reverts the assembly's applied migrations, newest first.</summary>
        void ApplyDownMigrations(Assembly assembly);

        /// <summary>Runs one migration's Up and records its version.</summary>
        void ApplyUpMigration(IMigration migration);
    }

    public partial class MigrationManager : IMigrationManager
    {
        protected readonly IMigrationRunner _runner;
        protected readonly IVersionLoader _versionLoader;

        public MigrationManager(IMigrationRunner runner, IVersionLoader versionLoader)
        {
            _runner = runner;
            _versionLoader = versionLoader;
        }

        protected static IEnumerable<(Type Type, NopMigrationAttribute Attribute)> GetMigrations(Assembly assembly) =>
            assembly.GetTypes()
                .Where(type => typeof(IMigration).IsAssignableFrom(type) && !type.IsAbstract)
                .Select(type => (type, attribute: type.GetCustomAttribute<NopMigrationAttribute>()))
                .Where(item => item.attribute != null)
                .OrderBy(item => item.attribute.Version);

        public virtual void ApplyUpMigrations(Assembly assembly, MigrationProcessType migrationProcessType = MigrationProcessType.Installation)
        {
            _versionLoader.LoadVersionInfo();
            foreach (var (type, attribute) in GetMigrations(assembly))
            {
                if (_versionLoader.VersionInfo.HasAppliedMigration(attribute.Version))
                    continue;

                if (attribute.TargetMigrationProcess != MigrationProcessType.NoMatter && attribute.TargetMigrationProcess != migrationProcessType)
                    continue;

                // nopCommerce builds migrations through the service provider and injects their
                // constructor parameters, but here Activator.CreateInstance needs a public
                // parameterless constructor and throws otherwise.
                ApplyUpMigration((IMigration)Activator.CreateInstance(type));
            }
        }

        public virtual void ApplyDownMigrations(Assembly assembly)
        {
            _versionLoader.LoadVersionInfo();
            foreach (var (type, attribute) in GetMigrations(assembly).Reverse())
            {
                if (!_versionLoader.VersionInfo.HasAppliedMigration(attribute.Version))
                    continue;

                _runner.Down((IMigration)Activator.CreateInstance(type));
                _versionLoader.DeleteVersion(attribute.Version);
            }
        }

        public virtual void ApplyUpMigration(IMigration migration)
        {
            _runner.Up(migration);

            var attribute = migration.GetType().GetCustomAttribute<NopMigrationAttribute>();
            if (attribute == null)
                return;

            _versionLoader.LoadVersionInfo();
            if (!_versionLoader.VersionInfo.HasAppliedMigration(attribute.Version))
                _versionLoader.UpdateVersionInfo(attribute.Version, attribute.Description);
        }
    }

    /// <summary>Creates the tables of the stand-in's own entities that do not exist yet.</summary>
    public partial class StandInSchemaMigration : Migration
    {
        public override void Up()
        {
            foreach (var type in typeof(BaseEntity).Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(BaseEntity)) && !type.IsAbstract))
            {
                if (!Schema.Table(NameCompatibilityManager.GetTableName(type)).Exists())
                    Create.TableFor(type);
            }
        }

        public override void Down()
        {
        }
    }
}

namespace Nop.Data.Extensions
{
    public static partial class FluentMigratorExtensions
    {
        /// <summary>Creates the entity's table: an identity key and one column per public property of a simple type.</summary>
        public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity =>
            expressionRoot.TableFor(typeof(TEntity));

        /// <summary>
        /// nopCommerce first applies the entity's builder class, which can set lengths, foreign
        /// keys and indexes; this stub derives every column from its property type alone, so none
        /// of those are created.
        /// </summary>
        public static void TableFor(this ICreateExpressionRoot expressionRoot, Type type)
        {
            var table = expressionRoot.Table(NameCompatibilityManager.GetTableName(type));
            foreach (var property in NameCompatibilityManager.GetColumns(type))
            {
                var name = NameCompatibilityManager.GetColumnName(type, property.Name);
                if (property.Name == nameof(BaseEntity.Id))
                {
                    table.WithColumn(name).AsInt32().PrimaryKey().Identity();
                    continue;
                }

                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var column = table.WithColumn(name);
                ICreateTableColumnOptionOrWithColumnSyntax typed = propertyType switch
                {
                    _ when propertyType == typeof(int) => column.AsInt32(),
                    _ when propertyType == typeof(long) => column.AsInt64(),
                    _ when propertyType == typeof(short) => column.AsInt16(),
                    _ when propertyType == typeof(byte) => column.AsByte(),
                    _ when propertyType == typeof(bool) => column.AsBoolean(),
                    _ when propertyType == typeof(decimal) => column.AsDecimal(18, 4),
                    _ when propertyType == typeof(double) => column.AsDouble(),
                    _ when propertyType == typeof(float) => column.AsFloat(),
                    _ when propertyType == typeof(DateTime) => column.AsDateTime2(),
                    _ when propertyType == typeof(Guid) => column.AsGuid(),
                    _ when propertyType == typeof(byte[]) => column.AsBinary(int.MaxValue),
                    _ => column.AsString(int.MaxValue)
                };

                if (!property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null)
                    typed.Nullable();
                else
                    typed.NotNullable();
            }
        }
    }
}
