/*
 * Declares a meter view model that holds no state and has an empty constructor.
 */
using SkiaSharp;
using SkiaSharp.Views.Forms;
using SuperWingman.Graphics;

namespace SuperWingman.ViewModels
{
    class MeterViewModel
    {
        public MeterViewModel ()
        {

        }
    }
}
