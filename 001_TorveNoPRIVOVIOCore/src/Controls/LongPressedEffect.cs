using System.Windows.Input;
using Xamarin.Forms;

namespace TorveNo.PRIVOVIO.Core
{
    /// <summary>
    /// Runs the attached Command when the platform reports a long press on the view.
    /// </summary>
    public class LongPressedEffect : RoutingEffect
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.CreateAttached("Command", typeof(ICommand), typeof(LongPressedEffect), null);

        public LongPressedEffect() : base("TorveNo.LongPressedEffect")
        {
        }

        public static ICommand GetCommand(BindableObject view)
        {
            return (ICommand)view.GetValue(CommandProperty);
        }

        public static void SetCommand(BindableObject view, ICommand value)
        {
            view.SetValue(CommandProperty, value);
        }
    }
}
