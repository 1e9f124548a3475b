/*
 * Enumerations for the M8190A AWG's DUC settings: arm and trigger sources, slopes and modes,
 * output impedance, route, DAC format and width, interpolation, sequencing, reference and channel
 * clock sources. Each enum gives its first member the value 0 explicitly, and each later member is
 * one more than the member before it, so the order of members fixes their numeric values.
 */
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
        /// <summary>
        /// External is 0 and Internal is 1. Inserting or reordering members changes the numbers of
        /// the members after them.
        /// </summary>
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
        /// <summary>
        /// The values run from INTx3 = 0 to INTx48 = 3.
        /// </summary>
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
        /// <summary>
        /// The values run from WSPeed = 0 to INTX48 = 5. INTX3 is 2 here but INTx3 is 0 in
        /// AxieAwgInterpolatedMode, so a numeric cast between these two enums does not match
        /// members by name.
        /// </summary>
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

    /// <summary>
    /// Enum AxieAwgReferenceSource
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum AxieAwgReferenceSource
    {
        /// <summary>
        /// The values run from Internal = 0 to MTrigIn = 3.
        /// </summary>
        Internal = 0,
        External,
        AXIe,
        MTrigIn
    }

    /// <summary>
    /// Enum AxieAwgOutputRoute
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum AxieAwgOutputRoute
    {
        /// <summary>
        /// AxieAwgDucPlaybackModel reads and writes ACVoltage for AC and DCVoltage for DC. Any
        /// other route, such as Direct (2), uses DacVoltage.
        /// </summary>
        AC = 0,
        DC,
        Direct
    }

    /// <summary>
    /// Enum AxieAwgDacFormat
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum AxieAwgDacFormat
    {
        DAC14b = 0,
        DualNRZ,
        Doublet,
        NRZ,
        RTZ
    }

    /// <summary>
    /// Enum AxieAwgOutputMode
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum AxieAwgOutputMode
    {
        /// <summary>
        /// Dac is the only member, so it is also this enum's default value.
        /// </summary>
        Dac = 0
    }

    /// <summary>
    /// Enum AxieAwgSequenceMode
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum AxieAwgSequenceMode
    {
        /// <summary>
        /// The values run from Single = 0 to StepScenario = 3.
        /// </summary>
        Single = 0,
        Arbitrary,
        Sequence,
        StepScenario
    }

    /// <summary>
    /// Enum AxieAwgArmMode
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum AxieAwgArmMode
    {
        Auto = 0,
        Armed
    }

    /// <summary>
    /// Enum AxieAwgTriggerMode
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum AxieAwgTriggerMode
    {
        Auto = 0,
        Continuous
    }

    /// <summary>
    /// Enum AxieAwgChannelClockSource
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum AxieAwgChannelClockSource
    {
        Internal = 0,
        External
    }
}
