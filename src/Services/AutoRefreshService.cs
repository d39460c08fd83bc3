/*
 * Holds one process-wide auto-refresh setting, on or off plus an interval in seconds, loaded from
 * the current user's registry key when Instance is first built. Each setter updates its property,
 * writes it back to the registry, then raises ConfigChanged so subscribers can re-read both
 * values.
 */
using System;
using Microsoft.Win32;

namespace EBD_Ixvito.Services;

/// <summary>
/// Configuração global de auto-atualização. Persistida em
/// <c>HKCU\Software\EBDIxvito</c> como <c>AutoRefreshEnabled</c> (REG_DWORD)
/// e <c>AutoRefreshInterval</c> (segundos).
/// </summary>
public sealed class AutoRefreshService
{
    private const string RegKey = @"HKEY_CURRENT_USER\Software\EBDIxvito";
    private const string RegEnabled = "AutoRefreshEnabled";
    private const string RegInterval = "AutoRefreshInterval";

    // Opções exibidas no combobox (texto, segundos).
    public static readonly (string Label, int Seconds)[] Opcoes =
    {
        ("30 segundos", 30),
        ("1 minuto",    60),
        ("2 minutos",  120),
        ("5 minutos",  300),
        ("10 minutos", 600),
    };

    public static AutoRefreshService Instance { get; } = new();

    public bool Enabled { get; private set; }
    public int IntervalSeconds { get; private set; }

    public event Action ConfigChanged;

    private AutoRefreshService()
    {
        // A missing or non-int value falls back to 1 (enabled); any other stored int means
        // disabled.
        Enabled = (Registry.GetValue(RegKey, RegEnabled, 1) as int? ?? 1) == 1;
        // A missing or non-int value gives 120; stored values are not range-checked.
        IntervalSeconds = Registry.GetValue(RegKey, RegInterval, 120) as int? ?? 120;
    }

    public void SetEnabled(bool enabled)
    {
        Enabled = enabled;
        Registry.SetValue(RegKey, RegEnabled, enabled ? 1 : 0);
        // Raised after the registry write, so handlers see the new value already persisted.
        ConfigChanged?.Invoke();
    }

    public void SetInterval(int seconds)
    {
        IntervalSeconds = seconds;
        Registry.SetValue(RegKey, RegInterval, seconds);
        ConfigChanged?.Invoke();
    }
}
