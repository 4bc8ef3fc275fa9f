namespace SessionLimit.Web.Common.Items.Captcha;

/// <summary>
/// Data and AdditionalResultItem are untyped, so the client must know what each check puts into
/// them.
/// </summary>
public class VerificationResultItem
{
    /// <summary>
    /// Результат проверки - в случае false - в поле Message будет содержаться причина ошибки
    /// </summary>
    public bool IsOk { get; set; }

    /// <summary>
    /// Сообщение которое должно быть показано пользовтелю при ошибке
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// Локализованное сообщения (В случае необходимости - заполняется клиентом)
    /// </summary>
    public object Data { get; set; }

    /// <summary>
    /// Внутренний Id который необходим добаление в модель для полункции валидации
    /// </summary>
    public long ValidationId { get; set; }

    /// <summary>
    /// Дополнительный результат - при необходимости - сервер передает различного вида данные клиенту
    /// </summary>
    public object AdditionalResultItem { get; set; }
}
