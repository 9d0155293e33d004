/*
 * Enumerates thirteen overlay states, spanning connecting, live, paused, failed, recovering and
 * stalled.
 */
namespace ElroNix.Windows.Overlay;
internal enum OverlayState{
    Stopped,Connecting,Waiting,Live,Paused,Stopping,Failed,WaitingSound,Recovering,Warning,SilencePaused,Restricted,Stalled}
