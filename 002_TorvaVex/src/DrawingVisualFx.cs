using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace TorvaVex
{
    /// <summary>
    /// Custom DrawingVisual class that adds support for effects.
    /// </summary>
    public class DrawingVisualFx : DrawingVisual
    {
        #region D e f i n i t i o n s   ---------------------------------------

        /// <summary>
        /// Gets or sets effect for this DrawingVisual.
        /// </summary>
        public Effect Effect
        {
            // Returns the stored property value, not VisualEffect. The two match only while the
            // effect is set through this property.
            get { return (Effect)GetValue(EffectProperty); }
            set { SetValue(EffectProperty, value); }
        }

        /// <summary>
        /// Effect dependency property.
        /// </summary>
        public static readonly DependencyProperty EffectProperty =
            DependencyProperty.Register("Effect", typeof(Effect), typeof(DrawingVisualFx),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnEffectChanged)));

        #endregion D e f i n i t i o n s -----------------------------------

        #region P r o p e r t i e s   -----------------------------------------

        /// <summary>
        /// Raised when the effect is changed on this DrawingVisual.
        /// </summary>
        /// <param name="o">Owner of property.</param>
        /// <param name="e">Event argument arising due to changed value.</param>
        static void OnEffectChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // Directly specify visual effect of protected property for performance reasons.
            // http://msdn.microsoft.com/en-us/library/ms742869.aspx
            DrawingVisualFx fx = o as DrawingVisualFx;
            // The property is registered on DrawingVisualFx, so o is this type or a subclass. The
            // check only protects the cast.
            if (fx != null)
            {
                fx.setMyProtectedVisualEffect((Effect)e.NewValue);
            }
        }

        #endregion P r o p e r t i e s -------------------------------------

        #region P u b l i c   M e t h o d s   ---------------------------------

        /// <summary>
        /// Sets a private (protected!) property directly to its native member.
        /// This way is a bit faster than the SetValue method.
        /// </summary>
        /// <param name="effect">Effect to set.</param>
        private void setMyProtectedVisualEffect(Effect effect)
        {
            // VisualEffect is protected on DrawingVisual, so it can only be written from inside
            // the class. This write is what changes rendering; null removes the effect, which is
            // the default.
            VisualEffect = effect;
        }


        #endregion P u b l i c   M e t h o d s -----------------------------

        public DrawingVisualFx()
            : base()
        {
        }
    }
}
