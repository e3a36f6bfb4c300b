using System;
using System.Reflection;
using SkiaSharp;

namespace SuperWingman.Utilities
{
    public static class BitmapExtensions
    {
        /// <summary>
        /// Decodes an image embedded in the assembly that holds the given type; resourceId is the
        /// full embedded resource name.
        /// </summary>
        public static SKBitmap LoadBitmapResource(Type type, string resourceId)
        {
            Assembly assembly = type.GetTypeInfo().Assembly;

            using (var stream = assembly.GetManifestResourceStream(resourceId))
            {
                return SKBitmap.Decode(stream);
            }
        }
    }
}
