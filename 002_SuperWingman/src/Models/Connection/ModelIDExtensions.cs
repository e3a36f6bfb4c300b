namespace SuperWingman.Models.Connection
{
    public static class ModelIDExtensions
    {
        /// <summary>
        /// Relies on enum ordering: any ModelID at or below EIGHT_AND_TWENTY_EIGHT_SERIES_X counts
        /// as supported.
        /// </summary>
        public static bool IsSupported(this ModelID modelID)
        {
            if (modelID <= ModelID.EIGHT_AND_TWENTY_EIGHT_SERIES_X)
                return true;
            return false;
        }
    }
}
