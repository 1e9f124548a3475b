// A stand-in for the Signal Studio host framework: the settings that a property grid shows.
namespace SignalStudio
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;

    /// <summary>
    /// A named setting of a model.
    /// </summary>
    public class Setting
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Setting"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public Setting(string name)
        {
            this.Name = name;
            this.Visible = true;
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets or sets the text shown for the setting.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the category it is shown in.
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Gets or sets its place in the category.
        /// </summary>
        public int DisplayIndex { get; set; }

        /// <summary>
        /// Gets or sets the converter that formats its value.
        /// </summary>
        public TypeConverter Converter { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the setting is shown.
        /// </summary>
        public bool Visible { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the setting cannot be edited.
        /// </summary>
        public bool ReadOnly { get; set; }
    }

    /// <summary>
    /// A setting holding a value.
    /// </summary>
    /// <typeparam name="T">The value type.</typeparam>
    public class Setting<T> : Setting
    {
        private T value;

        /// <summary>
        /// Initializes a new instance of the <see cref="Setting{T}"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public Setting(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public T Value
        {
            get { return this.value; }
            set { this.value = this.Coerce(value); }
        }

        /// <summary>
        /// Gets the values offered for choice; null when any value is.
        /// </summary>
        public IList<T> ValidValueList { get; private set; }

        /// <summary>
        /// Sets the initial value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>This setting.</returns>
        public Setting<T> Init(T value)
        {
            this.Value = value;
            return this;
        }

        /// <summary>
        /// Sets the values offered for choice.
        /// </summary>
        /// <param name="values">The values.</param>
        public void ValidValues(params T[] values)
        {
            this.ValidValueList = values;
        }

        /// <summary>
        /// Coerces a value that is set.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The value kept.</returns>
        protected virtual T Coerce(T value)
        {
            return value;
        }
    }

    /// <summary>
    /// A numeric setting with a range; its value is clipped into the range.
    /// </summary>
    /// <typeparam name="TSetting">The setting type.</typeparam>
    /// <typeparam name="T">The value type.</typeparam>
    public class NumericSetting<TSetting, T> : Setting<T>
        where TSetting : NumericSetting<TSetting, T>
        where T : struct, IComparable<T>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NumericSetting{TSetting, T}"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public NumericSetting(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Gets the minimum.
        /// </summary>
        public T? Minimum { get; private set; }

        /// <summary>
        /// Gets the maximum.
        /// </summary>
        public T? Maximum { get; private set; }

        /// <summary>
        /// Gets the step.
        /// </summary>
        public T Step { get; private set; }

        /// <summary>
        /// Sets the range and the initial value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="minimum">The minimum.</param>
        /// <param name="maximum">The maximum.</param>
        /// <param name="step">The step.</param>
        /// <returns>This setting.</returns>
        public TSetting Init(T value, T minimum, T maximum, T step = default(T))
        {
            this.Step = step;
            this.SetRange(minimum, maximum);
            this.Value = value;
            return (TSetting)this;
        }

        /// <summary>
        /// Sets the range and clips the value into it.
        /// </summary>
        /// <param name="minimum">The minimum.</param>
        /// <param name="maximum">The maximum.</param>
        public void SetRange(T minimum, T maximum)
        {
            this.Minimum = minimum;
            this.Maximum = maximum;
            this.Value = this.Value;
        }

        /// <inheritdoc/>
        protected override T Coerce(T value)
        {
            if (this.Minimum.HasValue && value.CompareTo(this.Minimum.Value) < 0)
            {
                return this.Minimum.Value;
            }

            return this.Maximum.HasValue && value.CompareTo(this.Maximum.Value) > 0 ? this.Maximum.Value : value;
        }
    }

    /// <summary>
    /// A double setting.
    /// </summary>
    public class DoubleSetting : NumericSetting<DoubleSetting, double>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DoubleSetting"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public DoubleSetting(string name)
            : base(name)
        {
        }
    }

    /// <summary>
    /// An integer setting.
    /// </summary>
    public class Int32Setting : NumericSetting<Int32Setting, int>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Int32Setting"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public Int32Setting(string name)
            : base(name)
        {
        }
    }

    /// <summary>
    /// A boolean setting.
    /// </summary>
    public class BoolSetting : Setting<bool>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BoolSetting"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public BoolSetting(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Sets the initial value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>This setting.</returns>
        public new BoolSetting Init(bool value)
        {
            base.Init(value);
            return this;
        }
    }

    /// <summary>
    /// An enumeration setting.
    /// </summary>
    /// <typeparam name="T">The enumeration.</typeparam>
    public class EnumSetting<T> : Setting<T>
        where T : struct, Enum
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EnumSetting{T}"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public EnumSetting(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Sets the initial value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>This setting.</returns>
        public new EnumSetting<T> Init(T value)
        {
            base.Init(value);
            return this;
        }
    }

    /// <summary>
    /// A setting holding a child model; the owner of the setting becomes the model's parent.
    /// </summary>
    /// <typeparam name="T">The model type.</typeparam>
    public class ModelSetting<T> : Setting<T>
        where T : Model
    {
        private readonly Model owner;

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelSetting{T}"/> class.
        /// </summary>
        /// <param name="owner">The model owning the setting.</param>
        /// <param name="name">The name.</param>
        public ModelSetting(Model owner, string name)
            : base(name)
        {
            this.owner = owner;
        }

        /// <inheritdoc/>
        protected override T Coerce(T value)
        {
            NullChecks.Do(value, x => x.Parent = this.owner);
            return value;
        }
    }

    /// <summary>
    /// The fluent methods that describe a setting.
    /// </summary>
    public static class SettingExtensions
    {
        /// <summary>
        /// Sets the text and the category.
        /// </summary>
        /// <typeparam name="TSetting">The setting type.</typeparam>
        /// <param name="setting">The setting.</param>
        /// <param name="displayName">The text.</param>
        /// <param name="category">The category.</param>
        /// <returns>The setting.</returns>
        public static TSetting Text<TSetting>(this TSetting setting, string displayName, string category) where TSetting : Setting
        {
            setting.DisplayName = displayName;
            setting.Category = category;
            return setting;
        }

        /// <summary>
        /// Sets the place in the category.
        /// </summary>
        /// <typeparam name="TSetting">The setting type.</typeparam>
        /// <param name="setting">The setting.</param>
        /// <param name="index">The place.</param>
        /// <returns>The setting.</returns>
        public static TSetting DisplayIndex<TSetting>(this TSetting setting, int index) where TSetting : Setting
        {
            setting.DisplayIndex = index;
            return setting;
        }

        /// <summary>
        /// Sets the converter.
        /// </summary>
        /// <typeparam name="TSetting">The setting type.</typeparam>
        /// <param name="setting">The setting.</param>
        /// <param name="converter">The converter.</param>
        /// <returns>The setting.</returns>
        public static TSetting Converter<TSetting>(this TSetting setting, TypeConverter converter) where TSetting : Setting
        {
            setting.Converter = converter;
            return setting;
        }

        /// <summary>
        /// Shows or hides the setting.
        /// </summary>
        /// <typeparam name="TSetting">The setting type.</typeparam>
        /// <param name="setting">The setting.</param>
        /// <param name="visible">Whether it is shown.</param>
        /// <returns>The setting.</returns>
        public static TSetting Visible<TSetting>(this TSetting setting, bool visible = true) where TSetting : Setting
        {
            setting.Visible = visible;
            return setting;
        }

        /// <summary>
        /// Makes the setting read-only or editable.
        /// </summary>
        /// <typeparam name="TSetting">The setting type.</typeparam>
        /// <param name="setting">The setting.</param>
        /// <param name="readOnly">Whether it is read-only.</param>
        /// <returns>The setting.</returns>
        public static TSetting ReadOnly<TSetting>(this TSetting setting, bool readOnly = true) where TSetting : Setting
        {
            setting.ReadOnly = readOnly;
            return setting;
        }
    }
}
