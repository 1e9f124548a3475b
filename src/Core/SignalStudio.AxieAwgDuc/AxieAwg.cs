using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SignalStudio
{
    /// <summary>
    /// Enum AxieAwgArmTriggerSource
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum AxieAwgArmTriggerSource
    {
        External = 0,
        Internal,
    }

    /// <summary>
    /// AxieAwgImpedance
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum AxieAwgImpedance
    {
        Low = 0,
        High,
    }

    /// <summary>
    /// InterpolatedMode
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum AxieAwgInterpolatedMode
    {
        INTx3 = 0,
        INTx12,
        INTx24,
        INTx48
    }

    /// <summary>
    /// M8190A Output DAC
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum AxieAwgOutputDacWidth
    {
        WSPeed = 0,
        WPRecision,
        INTX3,
        INTX12,
        INTX24,
        INTX48
    }

    /// <summary>
    /// Enum AxieAwgSlope
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum AxieAwgSlope
    {
        Positive = 0,
        Negative,
        Either
    }

    /// <summary>
    /// Enum AxieAwgTriggerSourceAdvance
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum AxieAwgTriggerSourceAdvance 
    {
        Trigger = 0,
        Event,
        Internal
    }

    /// <summary>
    /// Enum AxieAwgTriggerSourceEnable
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum AxieAwgTriggerSourceEnable
    {
        Trigger = 0,
        Event
    }
}
