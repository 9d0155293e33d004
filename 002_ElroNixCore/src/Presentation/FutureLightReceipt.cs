/*
 * Immutable, session-scoped text item with sequence number, time and history flag.
 */
namespace ElroNix.Core.Presentation;

public sealed record FutureLightReceipt(string Session, long Sequence, string Text, double At, bool Historical = false);
