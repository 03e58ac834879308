// Stand-in for nopCommerce's Nop.Data repository on linq2db and PostgreSQL, written from the plug-in's calls.
using System.Linq.Expressions;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.Mapping;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Nop.Core;
using Nop.Data.Mapping;

namespace Nop.Data;

/// <summary>The database connection of the stand-in: PostgreSQL, the connection string from the settings.</summary>
public partial class NopDataProvider
{
    private static readonly MappingSchema _mappingSchema = CreateMappingSchema();

    static NopDataProvider()
    {
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    public NopDataProvider(IConfiguration configuration)
    {
        ConnectionString = configuration.GetConnectionString("Nop")
            ?? throw new InvalidOperationException("The setting ConnectionStrings:Nop is missing.");
        Options = new DataOptions().UsePostgreSQL(ConnectionString).UseMappingSchema(_mappingSchema);
    }

    public string ConnectionString { get; }

    public DataOptions Options { get; }

    private static MappingSchema CreateMappingSchema()
    {
        var schema = new MappingSchema();
        schema.AddMetadataReader(new NopMetadataReader());
        return schema;
    }

    public DataConnection CreateDataConnection() => new(Options);

    public IQueryable<TEntity> GetTable<TEntity>() where TEntity : BaseEntity => new DataContext(Options).GetTable<TEntity>();

    /// <summary>Creates the database when it does not exist yet.</summary>
    public void CreateDatabaseIfMissing()
    {
        var builder = new NpgsqlConnectionStringBuilder(ConnectionString);
        var database = builder.Database;
        builder.Database = "postgres";
        using var connection = new NpgsqlConnection(builder.ConnectionString);
        connection.Open();
        using var exists = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", connection);
        exists.Parameters.AddWithValue("name", database);
        if (exists.ExecuteScalar() != null)
            return;

        using var create = new NpgsqlCommand($"CREATE DATABASE \"{database.Replace("\"", "\"\"")}\"", connection);
        create.ExecuteNonQuery();
    }
}

public partial interface IRepository<TEntity> where TEntity : BaseEntity
{
    IQueryable<TEntity> Table { get; }

    Task<TEntity> GetByIdAsync(int? id);

    Task<IList<TEntity>> GetByIdsAsync(IList<int> ids);

    Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null);

    Task InsertAsync(TEntity entity, bool publishEvent = true);

    Task InsertAsync(IList<TEntity> entities, bool publishEvent = true);

    Task UpdateAsync(TEntity entity, bool publishEvent = true);

    Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);

    Task DeleteAsync(TEntity entity, bool publishEvent = true);

    Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true);

    Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
}

public partial class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
{
    protected readonly NopDataProvider _dataProvider;

    public EntityRepository(NopDataProvider dataProvider)
    {
        _dataProvider = dataProvider;
    }

    public IQueryable<TEntity> Table => _dataProvider.GetTable<TEntity>();

    public async Task<TEntity> GetByIdAsync(int? id) =>
        id is > 0 ? await Table.FirstOrDefaultAsync(entity => entity.Id == id) : null;

    /// <summary>
    /// For a null or empty list nopCommerce returns an empty list at once, but this stub has no
    /// such check.
    /// </summary>
    public async Task<IList<TEntity>> GetByIdsAsync(IList<int> ids)
    {
        var entities = await Table.Where(entity => ids.Contains(entity.Id)).ToListAsync();
        return ids.Select(id => entities.FirstOrDefault(entity => entity.Id == id)).Where(entity => entity != null).ToList();
    }

    public async Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null) =>
        await (func?.Invoke(Table) ?? Table).ToListAsync();

    /// <summary>
    /// This stub ignores publishEvent in every overload, while nopCommerce's repository publishes
    /// the entity inserted, updated or deleted event when it is true.
    /// </summary>
    public async Task InsertAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await using var connection = _dataProvider.CreateDataConnection();
        entity.Id = await connection.InsertWithInt32IdentityAsync(entity);
    }

    public async Task InsertAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        await using var connection = _dataProvider.CreateDataConnection();
        await using var transaction = await connection.BeginTransactionAsync();
        foreach (var entity in entities)
            entity.Id = await connection.InsertWithInt32IdentityAsync(entity);
        await transaction.CommitAsync();
    }

    public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await using var connection = _dataProvider.CreateDataConnection();
        await connection.UpdateAsync(entity);
    }

    public async Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        await using var connection = _dataProvider.CreateDataConnection();
        await using var transaction = await connection.BeginTransactionAsync();
        foreach (var entity in entities)
            await connection.UpdateAsync(entity);
        await transaction.CommitAsync();
    }

    /// <summary>
    /// nopCommerce sets Deleted on an ISoftDeletedEntity and updates the row instead of removing
    /// it; this stub always removes the row, here and in the list overload.
    /// </summary>
    public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await using var connection = _dataProvider.CreateDataConnection();
        await connection.DeleteAsync(entity);
    }

    public async Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        var ids = entities.Select(entity => entity.Id).ToList();
        await DeleteAsync(entity => ids.Contains(entity.Id));
    }

    public async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
    {
        await using var connection = _dataProvider.CreateDataConnection();
        return await connection.GetTable<TEntity>().Where(predicate).DeleteAsync();
    }
}
