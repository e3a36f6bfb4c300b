/*
 * Enums for placing and scaling a bitmap.
 */
namespace SuperWingman.Utilities
{
    public enum BitmapAlignment
    {
        Start = 0,
        Center = 1,
        End = 2,
    }

    public enum BitmapStretch
    {
        None = 0,
        Fill = 1,
        Uniform = 2,
        UniformToFill = 3,
        /// <summary>
        /// These aliases share the values of Uniform and UniformToFill, so they compare equal to
        /// them.
        /// </summary>
        AspectFit = 2,
        AspectFill = 3,
    }
}
