// Stand-in for Paint.NET's plugin API (namespace PaintDotNet.IndirectUI): the description of an
// effect's dialog, one control per property, which the host reads to show it.
using System.Collections.Generic;
using System.Drawing;
using PaintDotNet.PropertySystem;

namespace PaintDotNet.IndirectUI
{
    public enum ControlInfoPropertyNames
    {
        DisplayName,
        Description,
        ControlColors,
        DecimalPlaces,
        ShowHeaderLine,
        ShowHexColorWheel,
        ShowResetButton,
        SliderColors,
        SliderLargeChange,
        SliderLargeChangeX,
        SliderLargeChangeY,
        SliderSmallChange,
        SliderSmallChangeX,
        SliderSmallChangeY,
        StaticImageUnderlay,
        UpDownIncrement,
        UpDownIncrementX,
        UpDownIncrementY,
        UpDownIncrementZ,
        UseMouseWheelToIncrementValues,
        WindowTitle,
        WindowHelpContent,
        WindowHelpContentType,
    }

    public enum PropertyControlType
    {
        AngleChooser,
        CheckBox,
        ColorWheel,
        DropDown,
        PanAndSlider,
        RollBallAndSliders,
        Slider,
        TextBox,
    }

    /// <summary>How the dialog's Help button shows WindowHelpContent: not at all, as plain text, or by
    /// calling the effect's OnWindowHelpButtonClicked.</summary>
    public enum WindowHelpContentType
    {
        None,
        PlainText,
        CustomViaCallback,
    }

    public sealed class ImageResource
    {
        private readonly Image image;

        private ImageResource(Image image)
        {
            this.image = image;
        }

        public static ImageResource FromImage(Image image) => new ImageResource(image);

        public override string ToString() => $"image {image.Width} x {image.Height}";
    }

    public abstract class ControlInfo
    {
        private readonly List<ControlInfo> childControls = new List<ControlInfo>();

        public IEnumerable<ControlInfo> ChildControls => childControls;

        public bool AddChildControl(ControlInfo childControl)
        {
            childControls.Add(childControl);
            return true;
        }

        /// <summary>The control of that property here or in any child, or null.</summary>
        public PropertyControlInfo? FindControlForPropertyName(object propertyName)
        {
            if (this is PropertyControlInfo control && control.Property.Name == propertyName.ToString())
            {
                return control;
            }
            foreach (ControlInfo child in childControls)
            {
                PropertyControlInfo? found = child.FindControlForPropertyName(propertyName);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>False where no control shows that property.</summary>
        public bool SetPropertyControlType(object propertyName, PropertyControlType controlType)
        {
            PropertyControlInfo? control = FindControlForPropertyName(propertyName);
            if (control == null)
            {
                return false;
            }
            control.ControlType = controlType;
            return true;
        }

        /// <summary>False where no control shows that property.</summary>
        public bool SetPropertyControlValue(object propertyName, ControlInfoPropertyNames controlPropertyName, object value)
        {
            PropertyControlInfo? control = FindControlForPropertyName(propertyName);
            if (control == null)
            {
                return false;
            }
            control.ControlProperties[controlPropertyName] = value;
            return true;
        }
    }

    public sealed class PanelControlInfo : ControlInfo
    {
    }

    public sealed class TabContainerControlInfo : ControlInfo
    {
        /// <summary>The state property keeps which tab is shown; the example host shows them all.</summary>
        public TabContainerControlInfo(Property stateProperty)
        {
        }

        public bool AddTab(TabPageControlInfo tabPage) => AddChildControl(tabPage);
    }

    public sealed class TabPageControlInfo : ControlInfo
    {
        public string Text { get; set; } = string.Empty;
    }

    public sealed class PropertyControlInfo : ControlInfo
    {
        private PropertyControlInfo(Property property, PropertyControlType controlType)
        {
            Property = property;
            ControlType = controlType;
            ControlProperties[ControlInfoPropertyNames.DisplayName] = property.Name;
            ControlProperties[ControlInfoPropertyNames.Description] = string.Empty;
        }

        public Property Property { get; }

        public PropertyControlType ControlType { get; internal set; }

        public IDictionary<ControlInfoPropertyNames, object> ControlProperties { get; } = new Dictionary<ControlInfoPropertyNames, object>();

        /// <summary>The names shown for a choice's values in place of the values themselves.</summary>
        public IDictionary<object, string> ValueDisplayNames { get; } = new Dictionary<object, string>();

        public void SetValueDisplayName(object value, string displayName) => ValueDisplayNames[value] = displayName;

        /// <summary>A control of the type that the property's type implies.</summary>
        public static PropertyControlInfo CreateFor(Property property) =>
            new PropertyControlInfo(property, property switch
            {
                BooleanProperty => PropertyControlType.CheckBox,
                StaticListChoiceProperty => PropertyControlType.DropDown,
                StringProperty => PropertyControlType.TextBox,
                DoubleVectorProperty => PropertyControlType.PanAndSlider,
                DoubleVector3Property => PropertyControlType.RollBallAndSliders,
                _ => PropertyControlType.Slider,
            });
    }
}
