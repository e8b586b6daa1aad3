using CommunityToolkit.Mvvm.ComponentModel;

namespace SchoolMS.App.Services;

/// <summary>How a toast looks: its glyph and how long it stays.</summary>
public enum ToastKind { Success, Info, Warning, Error }

/// <summary>
/// One on-screen notice; message and kind are fixed at creation.
/// </summary>
public sealed class Toast : ObservableObject
{
    public Toast(string message, ToastKind kind)
    {
        Message = message;
        Kind = kind;
    }

    public string Message { get; }
    public ToastKind Kind { get; }

    /// <summary>Segoe MDL2 info / tick / warning / error glyph, by kind.</summary>
    public string Glyph => Kind switch
    {
        ToastKind.Success => "\uE930",
        ToastKind.Warning => "\uE7BA",
        ToastKind.Error => "\uEA39",
        _ => "\uE946",
    };
}
