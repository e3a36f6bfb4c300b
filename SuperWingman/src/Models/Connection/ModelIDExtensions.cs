namespace SuperWingman.Models.Connection
{
    public static class ModelIDExtensions
    {
        /// <summary>
        /// Relies on enum ordering: any ModelID at or below _833 counts
        /// as supported.
        /// </summary>
        public static bool IsSupported(this ModelID modelID)
        {
            if (modelID <= ModelID._833)
                return true;
            return false;
        }
    }
}
