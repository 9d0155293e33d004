namespace ElroNix.Core.Protocol;

/// <summary>A failure of the backend or of the connection to it, carrying a machine code.</summary>
public class BackendException : Exception
{
    public BackendException(string code) : base(Describe(code)) { Code = code; }

    public string Code { get; }

    /// <summary>
    /// The text the user sees for a code: the codes Core and the program raise or compare, the
    /// error codes of the account API and the caption stream; any other code gets a general text,
    /// so no text from a service reaches the user.
    /// </summary>
    public static string Describe(string code) => code switch
    {
        "connection_unavailable" => "无法连接服务，请检查网络后重试。",
        "connection_closed" => "与服务的连接已断开。",
        "connection_timeout" => "连接服务超时，请检查网络后重试。",
        "service_unavailable" => "服务暂时不可用，请稍后重试。",
        "service_busy" => "服务繁忙，请稍后重试。",
        "service_paused" => "服务已暂停，请稍后再试。",
        "protocol_error" => "服务返回了无法识别的内容，请稍后重试。",
        "message_too_large" => "服务返回的内容过大，已停止读取。",
        "private_connection_lost" => "私有连接已断开，请重新连接私有后台。",
        "private_validation_blocked" => "自检模式不连接真实后台，也不读取登录凭据。",
        "private_configuration_required" => "请先在私有账号设置中完成连接配置。",
        "private_account_in_use" => "该私有账号正在其他连接中使用。",
        "unauthorized" => "登录已失效，请重新登录。",
        "login_required" => "请先登录。",
        "invalid_email" => "邮箱格式不正确，请重新输入。",
        "invalid_code" => "验证码错误或已过期，请重新输入。",
        "quota_exhausted" => "可用额度已用完。",
        "session_active" => "已有一段翻译正在进行。",
        "invalid_start" => "语言或模型设置无效；高级模型需要自动识别源语言。",
        "audio_write_timeout" => "音频发送超时。",
        "relay_stalled" => "字幕服务长时间没有回应。",
        "recovery_exhausted" => "多次重新连接失败，字幕已停止。",
        "capture_overrun" => "音频采集积压，部分声音已丢弃。",
        "device_unavailable" => "播放设备不可用，请重新选择设备。",
        "no_output_device" => "没有找到可用的播放设备。",
        _ => "操作未完成，请稍后重试。"
    };
}
