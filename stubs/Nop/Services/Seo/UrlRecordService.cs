// Stand-in for nopCommerce's Nop.Services.Seo, written from the plug-in's calls.
using System.Globalization;
using System.Text;
using Nop.Core;
using Nop.Core.Domain.Seo;
using Nop.Data;

namespace Nop.Services.Seo;

public partial interface IUrlRecordService
{
    Task<string> GetActiveSlugAsync(int entityId, string entityName, int languageId = 0);
    Task<UrlRecord> GetBySlugAsync(string slug);
    Task<string> GetSeNameAsync(string name, bool convertNonWesternChars, bool allowUnicodeCharsInUrls);
    Task<string> ValidateSeNameAsync<T>(T entity, string seName, string name, bool ensureNotEmpty) where T : BaseEntity, ISlugSupported;
    Task SaveSlugAsync<T>(T entity, string slug, int languageId) where T : BaseEntity, ISlugSupported;
}

/// <summary>Search engine friendly names: one active slug per entity and language.</summary>
public partial class UrlRecordService : IUrlRecordService
{
    protected readonly IRepository<UrlRecord> _urlRecordRepository;
    protected readonly SeoSettings _seoSettings;

    public UrlRecordService(IRepository<UrlRecord> urlRecordRepository, SeoSettings seoSettings)
    {
        _urlRecordRepository = urlRecordRepository;
        _seoSettings = seoSettings;
    }

    /// <summary>Lower-case letters, digits and dashes; accents dropped.</summary>
    public static string Slugify(string name)
    {
        var builder = new StringBuilder();
        foreach (var c in (name ?? string.Empty).Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD))
        {
            if (char.IsLetterOrDigit(c) && CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                builder.Append(c);
            else if ((c is ' ' or '-' or '_' or '.' or '/') && builder.Length > 0 && builder[^1] != '-')
                builder.Append('-');
        }

        return builder.ToString().Trim('-');
    }

    public virtual async Task<string> GetActiveSlugAsync(int entityId, string entityName, int languageId = 0) =>
        (await _urlRecordRepository.Table.FirstOrDefaultAsync(record =>
            record.EntityId == entityId && record.EntityName == entityName && record.LanguageId == languageId && record.IsActive))?.Slug ?? string.Empty;

    public virtual async Task<UrlRecord> GetBySlugAsync(string slug) =>
        string.IsNullOrEmpty(slug) ? null : await _urlRecordRepository.Table.OrderByDescending(record => record.IsActive)
            .FirstOrDefaultAsync(record => record.Slug == slug.ToLower());

    /// <summary>
    /// Both flags are ignored in this stub: any Unicode letter or digit stays, and no character
    /// conversion is applied, while nopCommerce keeps only plain ASCII letters and digits unless
    /// allowUnicodeCharsInUrls is set and converts non-Western characters when asked.
    /// </summary>
    public virtual Task<string> GetSeNameAsync(string name, bool convertNonWesternChars, bool allowUnicodeCharsInUrls) => Task.FromResult(Slugify(name));

    public virtual async Task<string> ValidateSeNameAsync<T>(T entity, string seName, string name, bool ensureNotEmpty) where T : BaseEntity, ISlugSupported
    {
        seName = Slugify(string.IsNullOrWhiteSpace(seName) ? name : seName);
        if (string.IsNullOrEmpty(seName) && ensureNotEmpty)
            seName = entity.Id.ToString();

        var entityName = entity.GetType().Name;
        var candidate = seName;
        for (var i = 2; ; i++)
        {
            var existing = await GetBySlugAsync(candidate);
            var reserved = _seoSettings.ReservedUrlRecordSlugs?.Contains(candidate, StringComparer.OrdinalIgnoreCase) == true;
            if (!reserved && (existing == null || existing.EntityId == entity.Id && existing.EntityName == entityName))
                return candidate;

            candidate = $"{seName}-{i}";
        }
    }

    public virtual async Task SaveSlugAsync<T>(T entity, string slug, int languageId) where T : BaseEntity, ISlugSupported
    {
        var entityName = entity.GetType().Name;
        var records = await _urlRecordRepository.GetAllAsync(query => query.Where(record =>
            record.EntityId == entity.Id && record.EntityName == entityName && record.LanguageId == languageId));

        foreach (var active in records.Where(record => record.IsActive && record.Slug != slug))
        {
            active.IsActive = false;
            await _urlRecordRepository.UpdateAsync(active);
        }

        var current = records.FirstOrDefault(record => record.Slug == slug);
        if (current == null)
            await _urlRecordRepository.InsertAsync(new UrlRecord { EntityId = entity.Id, EntityName = entityName, Slug = slug, LanguageId = languageId, IsActive = true });
        else if (!current.IsActive)
        {
            current.IsActive = true;
            await _urlRecordRepository.UpdateAsync(current);
        }
    }
}
