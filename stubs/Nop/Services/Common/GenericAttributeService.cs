// Stand-in for nopCommerce's Nop.Services.Common generic attributes, written from the plug-in's calls.
using System.ComponentModel;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

public partial interface IGenericAttributeService
{
    Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
}

/// <summary>Key and value pairs attached to any entity, kept by entity name and id.</summary>
public partial class GenericAttributeService : IGenericAttributeService
{
    protected readonly IRepository<GenericAttribute> _genericAttributeRepository;

    public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
    {
        _genericAttributeRepository = genericAttributeRepository;
    }

    public virtual async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
    {
        var keyGroup = entity.GetType().Name;
        var attribute = (await _genericAttributeRepository.GetAllAsync(query => query.Where(item =>
            item.EntityId == entity.Id && item.KeyGroup == keyGroup && item.Key == key && item.StoreId == storeId))).FirstOrDefault();
        var valueString = TypeDescriptor.GetConverter(typeof(TPropType)).ConvertToInvariantString(value);

        // nopCommerce also deletes the attribute when the converted value is only whitespace; this
        // stub stores such a value.
        if (string.IsNullOrEmpty(valueString))
        {
            if (attribute != null)
                await _genericAttributeRepository.DeleteAsync(attribute);
            return;
        }

        if (attribute == null)
        {
            await _genericAttributeRepository.InsertAsync(new GenericAttribute
            {
                EntityId = entity.Id, KeyGroup = keyGroup, Key = key, Value = valueString, StoreId = storeId, CreatedOrUpdatedDateUTC = DateTime.UtcNow
            });
            return;
        }

        attribute.Value = valueString;
        attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
        await _genericAttributeRepository.UpdateAsync(attribute);
    }

    public virtual async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
    {
        var keyGroup = entity.GetType().Name;
        var attribute = (await _genericAttributeRepository.GetAllAsync(query => query.Where(item =>
            item.EntityId == entity.Id && item.KeyGroup == keyGroup && item.Key == key && item.StoreId == storeId))).FirstOrDefault();

        return attribute == null ? defaultValue : (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromInvariantString(attribute.Value);
    }
}
