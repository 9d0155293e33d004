namespace ElroNix.Core.Translation;

/// <summary>Base type for translation events.</summary>
public abstract record TranslationEvent;
