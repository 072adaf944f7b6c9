// Stand-in for Paint.NET's plugin API (namespace PaintDotNet.PropertySystem): typed properties with
// their ranges, the collection that holds them, and the read-only rule that the plugins use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PaintDotNet.PropertySystem
{
    public abstract class Property
    {
        private object value;

        protected Property(object name, object defaultValue, bool readOnly)
        {
            Name = name.ToString();
            value = defaultValue;
            ReadOnly = readOnly;
        }

        public string Name { get; }

        public bool ReadOnly { get; internal set; }

        /// <summary>Setting a value outside the property's range throws; a change applies the collection's rules.</summary>
        public object Value
        {
            get => value;
            set
            {
                // This stub sets the value even when ReadOnly is true and checks only the type and
                // range; Paint.NET's own Property refuses to set the value of a read-only property
                // and throws instead.
                Validate(value);
                this.value = value;
                Owner?.ApplyRules();
            }
        }

        internal PropertyCollection? Owner { get; set; }

        protected abstract void Validate(object newValue);

        internal Property Clone()
        {
            Property clone = (Property)MemberwiseClone();
            clone.Owner = null;
            return clone;
        }
    }

    public abstract class Property<T> : Property
    {
        protected Property(object name, T defaultValue, bool readOnly)
            : base(name, defaultValue!, readOnly)
        {
        }

        public new T Value
        {
            get => (T)base.Value;
            set => base.Value = value!;
        }

        protected sealed override void Validate(object newValue)
        {
            if (!(newValue is T typed))
            {
                throw new ArgumentException($"{Name} takes a {typeof(T).Name}, not {newValue?.GetType().Name ?? "null"}");
            }
            ValidateValue(typed);
        }

        protected virtual void ValidateValue(T newValue)
        {
        }

        protected void ThrowOutOfRange(T newValue, string range) =>
            throw new ArgumentOutOfRangeException(Name, newValue, $"{Name} must lie in {range}");
    }

    public abstract class ScalarProperty<T> : Property<T>
        where T : struct, IComparable<T>
    {
        protected ScalarProperty(object name, T defaultValue, T minValue, T maxValue)
            : base(name, defaultValue, false)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        protected override void ValidateValue(T newValue)
        {
            if (newValue.CompareTo(MinValue) < 0 || newValue.CompareTo(MaxValue) > 0)
            {
                ThrowOutOfRange(newValue, $"{MinValue}..{MaxValue}");
            }
        }
    }

    public sealed class Int32Property : ScalarProperty<int>
    {
        public Int32Property(object name, int defaultValue, int minValue, int maxValue)
            : base(name, defaultValue, minValue, maxValue)
        {
        }
    }

    public sealed class DoubleProperty : ScalarProperty<double>
    {
        public DoubleProperty(object name, double defaultValue, double minValue, double maxValue)
            : base(name, defaultValue, minValue, maxValue)
        {
        }
    }

    public sealed class BooleanProperty : Property<bool>
    {
        public BooleanProperty(object name, bool defaultValue)
            : base(name, defaultValue, false)
        {
        }
    }

    public sealed class StringProperty : Property<string>
    {
        public StringProperty(object name, string defaultValue, int maxLength)
            : base(name, defaultValue, false)
        {
            MaxLength = maxLength;
        }

        public int MaxLength { get; }

        protected override void ValidateValue(string newValue)
        {
            if (newValue.Length > MaxLength)
            {
                ThrowOutOfRange(newValue, $"0..{MaxLength} characters");
            }
        }
    }

    /// <summary>One value out of a fixed list.</summary>
    public sealed class StaticListChoiceProperty : Property<object>
    {
        public StaticListChoiceProperty(object name, object[] valueChoices, int defaultChoiceIndex, bool readOnly)
            : base(name, valueChoices[defaultChoiceIndex], readOnly)
        {
            ValueChoices = valueChoices;
        }

        public object[] ValueChoices { get; }

        public static StaticListChoiceProperty CreateForEnum<TEnum>(object name, TEnum defaultValue, bool readOnly)
            where TEnum : struct, Enum
        {
            object[] choices = Enum.GetValues(typeof(TEnum)).Cast<object>().ToArray();
            return new StaticListChoiceProperty(name, choices, Array.IndexOf(choices, defaultValue), readOnly);
        }

        protected override void ValidateValue(object newValue)
        {
            if (Array.IndexOf(ValueChoices, newValue) < 0)
            {
                ThrowOutOfRange(newValue, "its list of choices");
            }
        }
    }

    /// <summary>An x, y pair, each within its own minimum and maximum.</summary>
    public sealed class DoubleVectorProperty : Property<Pair<double, double>>
    {
        private readonly Pair<double, double> minValues;
        private readonly Pair<double, double> maxValues;

        public DoubleVectorProperty(object name, Pair<double, double> defaultValues, Pair<double, double> minValues, Pair<double, double> maxValues, bool readOnly)
            : base(name, defaultValues, readOnly)
        {
            this.minValues = minValues;
            this.maxValues = maxValues;
        }

        protected override void ValidateValue(Pair<double, double> newValue)
        {
            if (newValue.First < minValues.First || newValue.First > maxValues.First
                || newValue.Second < minValues.Second || newValue.Second > maxValues.Second)
            {
                ThrowOutOfRange(newValue, $"({minValues})..({maxValues})");
            }
        }
    }

    /// <summary>An x, y, z triple, each within its own minimum and maximum.</summary>
    public sealed class DoubleVector3Property : Property<Tuple<double, double, double>>
    {
        private readonly Tuple<double, double, double> minValues;
        private readonly Tuple<double, double, double> maxValues;

        public DoubleVector3Property(object name, Tuple<double, double, double> defaultValues, Tuple<double, double, double> minValues, Tuple<double, double, double> maxValues, bool readOnly)
            : base(name, defaultValues, readOnly)
        {
            this.minValues = minValues;
            this.maxValues = maxValues;
        }

        protected override void ValidateValue(Tuple<double, double, double> newValue)
        {
            if (newValue.Item1 < minValues.Item1 || newValue.Item1 > maxValues.Item1
                || newValue.Item2 < minValues.Item2 || newValue.Item2 > maxValues.Item2
                || newValue.Item3 < minValues.Item3 || newValue.Item3 > maxValues.Item3)
            {
                ThrowOutOfRange(newValue, $"{minValues}..{maxValues}");
            }
        }
    }

    /// <summary>The state of a dialog's tab container: the index of the tab that is shown.</summary>
    public sealed class TabContainerStateProperty : Property<int>
    {
        public TabContainerStateProperty(object name)
            : base(name, 0, false)
        {
        }
    }

    public sealed class PropertyCollection : IEnumerable<Property>
    {
        private readonly List<Property> properties;
        private readonly List<PropertyCollectionRule> rules;

        public PropertyCollection(IEnumerable<Property> properties)
            : this(properties, Enumerable.Empty<PropertyCollectionRule>())
        {
        }

        public PropertyCollection(IEnumerable<Property> properties, IEnumerable<PropertyCollectionRule> rules)
        {
            this.properties = properties.ToList();
            this.rules = rules.ToList();
            foreach (Property property in this.properties)
            {
                property.Owner = this;
            }
            ApplyRules();
        }

        /// <summary>The property of that name (an enum member or a string); an unknown name throws.</summary>
        public Property this[object propertyName] =>
            properties.FirstOrDefault(p => p.Name == propertyName.ToString())
            ?? throw new KeyNotFoundException($"No property named {propertyName}");

        internal void ApplyRules()
        {
            foreach (PropertyCollectionRule rule in rules)
            {
                rule.Apply(this);
            }
        }

        internal PropertyCollection Clone() => new PropertyCollection(properties.Select(p => p.Clone()), rules);

        public IEnumerator<Property> GetEnumerator() => properties.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class PropertyCollectionRule
    {
        protected internal abstract void Apply(PropertyCollection properties);
    }

    /// <summary>The target is read-only while any source property holds its listed value; inverse turns that round.</summary>
    public sealed class ReadOnlyBoundToNameValuesRule : PropertyCollectionRule
    {
        private readonly object targetPropertyName;
        private readonly bool inverse;
        private readonly TupleStruct<object, object>[] sourcePropertyNameValuePairs;

        public ReadOnlyBoundToNameValuesRule(object targetPropertyName, bool inverse, params TupleStruct<object, object>[] sourcePropertyNameValuePairs)
        {
            this.targetPropertyName = targetPropertyName;
            this.inverse = inverse;
            this.sourcePropertyNameValuePairs = sourcePropertyNameValuePairs;
        }

        protected internal override void Apply(PropertyCollection properties)
        {
            bool matched = sourcePropertyNameValuePairs.Any(pair => Equals(properties[pair.Item1].Value, pair.Item2));
            properties[targetPropertyName].ReadOnly = matched != inverse;
        }
    }
}
