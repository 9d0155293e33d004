namespace ElroNix.Core.Protocol;

/// <summary>A failure of the backend or of the connection to it, carrying a machine code.</summary>
public class BackendException : Exception
{
    public BackendException(string code) : base(Describe(code)) { Code = code; }

    public string Code { get; }

    /// <summary>The text the user sees for a code. (SKELETON: texts to be written.)</summary>
    public static string Describe(string code) => code;
}
