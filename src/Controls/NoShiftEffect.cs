using Xamarin.Forms;

namespace App16
{
    /// <summary>
    /// Keeps the bottom tabs from shifting on Android. Its platform part lives in the platform head;
    /// where none is registered, Xamarin.Forms uses its null effect.
    /// </summary>
    public class NoShiftEffect : RoutingEffect
    {
        public NoShiftEffect() : base("App16.NoShiftEffect")
        {
        }
    }
}
