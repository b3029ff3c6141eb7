/*
 * Extends the Xamarin.Forms Slider with nine extra settings, each stored as a bindable property so
 * that XAML, data bindings or styles can set it. Each setting pairs a static BindableProperty
 * field with a CLR property. The field is registered once for the type with a name, a value type
 * and a default. The property's accessors only forward to SetValue and GetValue. No code here
 * reads these settings or responds when they change.
 */
using RalroNex.Models.Enums;
using Xamarin.Forms;

namespace RalroNex.UserControls
{
    public class AxisControl : Slider
    {
        /// <summary>
        /// Does no setup, so a new control starts with the inherited Slider defaults and the
        /// defaults registered below.
        /// </summary>
        public AxisControl()
        {
        }

        /// <summary>
        /// The propertyName string must match the CLR property name for XAML and bindings to find
        /// it. The default must be of returnType, so doubles are written as 0.0 rather than 0.
        /// </summary>
        public static readonly BindableProperty AxisStartProperty =
                        BindableProperty.Create(propertyName: "AxisStart",
                                                returnType: typeof(double),
                                                declaringType: typeof(AxisControl),
                                                defaultValue: 0.0);

        /// <summary>
        /// With these defaults the axis runs from 0 to 10 until AxisStart or AxisEnd is set. No
        /// validation or coercion callback is registered, so a start greater than the end is stored
        /// as given.
        /// </summary>
        public static readonly BindableProperty AxisEndProperty =
                       BindableProperty.Create(propertyName: "AxisEnd",
                                               returnType: typeof(double),
                                               declaringType: typeof(AxisControl),
                                               defaultValue: 10.0);

        public static readonly BindableProperty OrientationProperty =
                       BindableProperty.Create(propertyName: "Orientation",
                                               returnType: typeof(EnumOrientation),
                                               declaringType: typeof(AxisControl),
                                               defaultValue: EnumOrientation.Horizontal);
        /// <summary>
        /// Units defaults to an empty string rather than null, so reading it straight after
        /// construction returns a string.
        /// </summary>
        public static readonly BindableProperty UnitsProperty =
                       BindableProperty.Create(propertyName: "Units",
                                               returnType: typeof(string),
                                               declaringType: typeof(AxisControl),
                                               defaultValue: "");

        public static readonly BindableProperty StartOffsetProperty =
                       BindableProperty.Create(propertyName: "StartOffset",
                                               returnType: typeof(double),
                                               declaringType: typeof(AxisControl),
                                               defaultValue: 0.0);

        public static readonly BindableProperty EndOffsetProperty =
                       BindableProperty.Create(propertyName: "EndOffset",
                                               returnType: typeof(double),
                                               declaringType: typeof(AxisControl),
                                               defaultValue: 0.0);

        /// <summary>
        /// ReverseDirection and ZoomMode both start false, so each is off until it is set.
        /// </summary>
        public static readonly BindableProperty ReverseDirectionProperty =
                       BindableProperty.Create(propertyName: "ReverseDirection",
                                               returnType: typeof(bool),
                                               declaringType: typeof(AxisControl),
                                               defaultValue: false);

        public static readonly BindableProperty ZoomModeProperty =
                      BindableProperty.Create(propertyName: "ZoomMode",
                                              returnType: typeof(bool),
                                              declaringType: typeof(AxisControl),
                                              defaultValue: false);
        /// <summary>
        /// TickLength starts at 5.0. As with the other doubles, any value, including zero or a
        /// negative one, is kept unchanged.
        /// </summary>
        public static readonly BindableProperty TickLengthProperty =
               BindableProperty.Create(propertyName: "TickLength",
                                       returnType: typeof(double),
                                       declaringType: typeof(AxisControl),
                                       defaultValue: 5.0);

        /// <summary>
        /// Bindings and styles call SetValue directly instead of this setter, so code added to
        /// these accessors would be skipped. Such code belongs in a propertyChanged callback on the
        /// BindableProperty.
        /// </summary>
        public EnumOrientation Orientation
        {
            set { SetValue(OrientationProperty, value); }
            // This cast is an unboxing, so it depends on the stored value being exactly the
            // registered type.
            get { return (EnumOrientation)GetValue(OrientationProperty); }
        }

        public double AxisStart
        {
            set { SetValue(AxisStartProperty, value); }
            get { return (double)GetValue(AxisStartProperty); }
        }

        public double AxisEnd
        {
            set { SetValue(AxisEndProperty, value); }
            get { return (double)GetValue(AxisEndProperty); }
        }

        public string Units
        {
            set { SetValue(UnitsProperty, value); }
            get { return (string)GetValue(UnitsProperty); }
        }

        public double TickLength
        {
            set { SetValue(TickLengthProperty, value); }
            get { return (double)GetValue(TickLengthProperty); }
        }

        public double StartOffset
        {
            set { SetValue(StartOffsetProperty, value); }
            get { return (double)GetValue(StartOffsetProperty); }
        }

        public double EndOffset
        {
            set { SetValue(EndOffsetProperty, value); }
            get { return (double)GetValue(EndOffsetProperty); }
        }

        public bool ReverseDirection
        {
            set { SetValue(ReverseDirectionProperty, value); }
            get { return (bool)GetValue(ReverseDirectionProperty); }
        }

        public bool ZoomMode
        {
            set { SetValue(ZoomModeProperty, value); }
            get { return (bool)GetValue(ZoomModeProperty); }
        }
    }
}
