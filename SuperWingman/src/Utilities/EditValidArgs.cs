using System;

namespace SuperWingman.Utilities
{
  /// <summary>
  /// indicates that an edit was valid
  /// </summary>
   public class EditValidArgs: EventArgs
   {
      public EditValidArgs(bool editIsValid)
      {
         // Set only here, so the value never changes after construction.
         EditIsValid = editIsValid;
      }

      public bool EditIsValid
      {
         get;
      }
   }
}
