// Stand-in for nopCommerce's Nop.Services.Messages notifications, written from the plug-in's calls.
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace Nop.Services.Messages;

public static partial class NopMessageDefaults
{
    /// <summary>TempData key of the notifications waiting to be shown.</summary>
    public static string NotificationListKey => "NotificationList";
}

public enum NotifyType
{
    Success,
    Error,
    Warning
}

public partial class NotifyData
{
    public NotifyType Type { get; set; }
    public string Message { get; set; }
    public bool Encode { get; set; }
}

public partial interface INotificationService
{
    void SuccessNotification(string message, bool encode = true);

    void WarningNotification(string message, bool encode = true);

    void ErrorNotification(string message, bool encode = true);
}

/// <summary>Keeps notifications in TempData; the admin layout shows them on the next page it renders.</summary>
public partial class NotificationService : INotificationService
{
    protected readonly IHttpContextAccessor _httpContextAccessor;
    protected readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

    public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
    {
        _httpContextAccessor = httpContextAccessor;
        _tempDataDictionaryFactory = tempDataDictionaryFactory;
    }

    protected virtual void PrepareTempData(NotifyType type, string message, bool encode = true)
    {
        var context = _httpContextAccessor.HttpContext;
        // This stub drops the notification when there is no current request, whereas nopCommerce
        // has no such check and passes the missing context on to the TempData factory, which
        // throws.
        if (context == null)
            return;

        var tempData = _tempDataDictionaryFactory.GetTempData(context);
        var messages = tempData[NopMessageDefaults.NotificationListKey] is string json
            ? JsonSerializer.Deserialize<IList<NotifyData>>(json)
            : new List<NotifyData>();
        messages.Add(new NotifyData { Type = type, Message = message, Encode = encode });
        tempData[NopMessageDefaults.NotificationListKey] = JsonSerializer.Serialize(messages);
    }

    public virtual void SuccessNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Success, message, encode);

    public virtual void WarningNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Warning, message, encode);

    public virtual void ErrorNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Error, message, encode);
}
