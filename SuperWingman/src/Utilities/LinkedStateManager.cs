using Xamarin.Forms;
using SuperWingman.Models;
using SuperWingman.Graphics;
using SuperWingman.ViewModels;
using System;
using System.Collections.Generic;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;

namespace SuperWingman.Utilities
{

   /// <summary>
   /// Used to manage Linked states of channels and busses, and various listeners for state changes
   /// </summary>
   public class LinkedStateManager
   {
      /// <summary>
      /// Shared single instance. ChannelsViewModel, BusesViewModel and both link arrays must be
      /// assigned before the lookups below run, because they are read without null checks.
      /// </summary>
      public static LinkedStateManager Instance { get; } = new LinkedStateManager();

      /// <summary>
      /// this is used to provide listeners with a generic linking settings change event
      /// 
      /// setting this event will execute the UpdateCallbacks, and any views that need to be updated with linking state changes can provide a callback to
      /// this list.
      /// </summary>
      public List<Action> UpdateCallbacks { get; set; } = new List<Action>();

      public ChannelsViewModel ChannelsViewModel { get; set; }
      public BusesViewModel BusesViewModel { get; set; }
      public bool[] LinkedBusesAndOutputs { get; set; }
      public ChannelSettingsModel.LinkType[] LinkedChannels { get; set; }

      /// <summary>
      /// Checks if two channels are linked, and come from the same linked pair
      /// 
      /// </summary>
      /// <param name="chanA"></param>
      /// <param name="chanB"></param>
      /// <returns></returns>
      public bool IsFromSameLinkedPair(EightSeriesSignals chanA, EightSeriesSignals chanB)
      {
         // Compares the first members of each pair, so 4 and 5 match but 5 and 6 do not. The link
         // arrays are not read here.
         return GetOddFromLinkedPair(chanA) == GetOddFromLinkedPair(chanB);
      }

      /// <summary>
      /// 
      /// returns the Odd channel from a linked pair regardless of whether chan is even or odd
      /// 
      /// 
      /// </summary>
      /// <param name="chan"></param>
      /// <returns></returns>
      public EightSeriesSignals GetOddFromLinkedPair(EightSeriesSignals chan)
      {
         // Pairs are 0/1, 2/3 and so on. An odd raw value maps down to its partner, so 5 gives 4,
         // while 4 stays 4.
         int chanInt = (byte)chan;
         if (chanInt % 2 == 1)
         {
            return (EightSeriesSignals)(byte)(chanInt - 1);
         }

         return chan;
      }

      /// <summary>
      /// 
      /// returns the Odd channel from a linked pair and provides the Even channel of the pair
      /// 
      /// </summary>
      /// <param name="chan"></param>
      /// <param name="even"></param>
      /// <returns></returns>
      public EightSeriesSignals GetOddFromLinkedPair(EightSeriesSignals chan, out EightSeriesSignals even)
      {
         // Example: 5 returns 4 with even set to 5, and 4 also returns 4 with even set to 5.
         int chanInt = (byte)chan;
         if (chanInt % 2 == 1)
         {
            even = chan;
            return (EightSeriesSignals)(byte)(chanInt - 1);
         }
         even = (EightSeriesSignals)(byte)(chanInt + 1);
         return chan;
      }

      /// <summary>
      /// 
      /// returns the one's linked log "parter" channel from any channel from a linked pair
      /// 
      /// </summary>
      /// <param name="chan"></param>
      /// <returns></returns>
      public EightSeriesSignals GetLinkedPair(EightSeriesSignals chan)
      {
         // Returns the other member of the pair: 6 gives 7, and 7 gives 6.
         int chanInt = (byte)chan;
         if (chanInt % 2 == 1)
         {
            return (EightSeriesSignals)(byte)(chanInt - 1);
         }
         return (EightSeriesSignals)(byte)(chanInt + 1);
      }

      /// <summary>
      /// use this function when you know that the channel provided is an input channel
      /// </summary>
      /// <param name="chan"></param>
      /// <returns></returns>
      public bool IsLinked_ch(EightSeriesSignals chan)
      {
         int chanInt = (byte)chan;
         // Raw values above 15 report unlinked without reading LinkedChannels, although the
         // _unknown methods send every value below 32 here.
         if (chanInt > 15) return false;
         return LinkedChannels[chanInt] != ChannelSettingsModel.LinkType.None;
      }

      /// <summary>
      /// use this function if you are unsure whether the channel provided is an input bus, or an output bus
      /// </summary>
      /// <param name="chan"></param>
      /// <param name="isEven">unknown : this parameter will be set to true if the provided channel is even</param>
      /// <returns></returns>
      public bool IsLinked_unknown(EightSeriesSignals chan, out bool isEven)
      {
         int chanInt = (byte)chan;
         // isEven is true for odd raw values, which are the second member of each pair (1, 3 and
         // so on).
         isEven = (chanInt % 2 == 1);
         // Raw values below 32 are treated as channels, and 32 and above as buses or outputs.
         if ((byte)chan < 32) return IsLinked_ch(chan);
         return IsLinked_busout(chan);
      }

      /// <summary>
      /// use this function if you are unsure whether the channel provided is an input bus, or an output bus
      /// </summary>
      /// <param name="chan"></param>
      /// <returns></returns>
      public bool IsLinked_unknown(EightSeriesSignals chan)
      {
         if ((byte)chan < 32) return IsLinked_ch(chan);
         return IsLinked_busout(chan);
      }
      /// <summary>
      /// use this function when you know that the channel provided is an output bus
      /// </summary>
      /// <param name="chan"></param>
      /// <returns>true if a channel is linked</returns>
      public bool IsLinked_busout(EightSeriesSignals chan)
      {
         int chanInt = (byte)chan;
         // Indexed directly by raw value, so LinkedBusesAndOutputs must cover every value passed
         // in.
         return LinkedBusesAndOutputs[chanInt];
      }

      /// <summary>
      /// use this function if you are unsure whether the channel provided is an input bus, or an output bus
      /// </summary>
      /// <param name="chan"></param>
      /// <returns>true if a channel is linked</returns>
      public bool IsLinkedAndOdd_unknown(EightSeriesSignals chan)
      {
         if ((byte)chan < 32) return IsLinkedAndOdd_ch(chan);
         return IsLinkedAndOdd_busout(chan);
      }

      /// <summary>
      /// use this function if you are unsure whether the channel provided is an input bus, or an output bus
      /// </summary>
      /// <param name="chan"></param>
      /// <returns>true if a channel is linked</returns>
      public bool IsLinkedAndEven_unknown(EightSeriesSignals chan)
      {
         if ((byte)chan < 32) return IsLinkedAndEven_ch(chan);
         return IsLinkedAndEven_busout(chan);
      }

      /// <summary>
      /// use this function when you know that the channel provided is an input channel
      /// </summary>
      /// <param name="chan"></param>
      /// <returns>true if a channel is linked</returns>
      public bool IsLinkedAndOdd_ch(EightSeriesSignals chan)
      {
         int chanInt = (byte)chan;
         if (chanInt > 15) return false;
         // "Odd" means the first member of a pair, which has an even raw value (0, 2 and so on).
         return (LinkedChannels[chanInt] != ChannelSettingsModel.LinkType.None && chanInt % 2 == 0);
      }

      /// <summary>
      /// use this function when you know that the channel provided is an output bus
      /// </summary>
      /// <param name="chan"></param>
      /// <returns>true if a channel is linked</returns>
      public bool IsLinkedAndOdd_busout(EightSeriesSignals chan)
      {
         int chanInt = (byte)chan;
         return (LinkedBusesAndOutputs[chanInt] && chanInt % 2 == 0);
      }

      /// <summary>
      /// use this function when you know that the channel provided is an input channel
      /// </summary>
      /// <param name="chan"></param>
      /// <returns>true if a channel is linked</returns>
      public bool IsLinkedAndEven_ch(EightSeriesSignals chan)
      {
         int chanInt = (byte)chan;
         if (chanInt > 15) return false;
         // "Even" means the second member of a pair, which has an odd raw value (1, 3 and so on).
         return (LinkedChannels[chanInt] != ChannelSettingsModel.LinkType.None && chanInt % 2 == 1);
      }

      /// <summary>
      /// use this function when you know that the channel provided is an output bus
      /// </summary>
      /// <param name="chan"></param>
      /// <returns>true if a channel is linked</returns>
      public bool IsLinkedAndEven_busout(EightSeriesSignals chan)
      {
         int chanInt = (byte)chan;
         return (LinkedBusesAndOutputs[chanInt] && chanInt % 2 == 1);
      }


      /// <summary>
      /// use this function to find out if a channel is recordable
      /// </summary>
      /// <param name="chan"></param>
      /// <returns>true if a channel is recordable</returns>
      public bool IsTechnicallyRecordable(EightSeriesSignals chan)
      {
         // Raw values 0 through 35 count as recordable.
         return (byte)chan <= 35;
      }

      /// <summary>
      /// use this function when you don't know if you are dealing with an output bus
      /// </summary>
      /// <param name="chan"></param>
      /// <returns></returns>
      public bool GetArmed(EightSeriesSignals chan)
      {
         // Uses the same split as the link lookups: below 32 goes to the channel model, and
         // everything else to the bus model.
         if ((byte)chan < 32) return ChannelsViewModel.ChannelSettingsModel.GetArmed(chan);
         return BusesViewModel.GetBusArmed(chan);
      }

      /// <summary>
      /// use this function when you don't know if you are dealing with an output bus
      /// </summary>
      /// <param name="chan"></param>
      /// <returns></returns>
      public void SetArmed(EightSeriesSignals chan, bool val)
      {
         if ((byte)chan < 32)
         {
            ChannelsViewModel.ChannelSettingsModel.SetArmed(chan, val);
            return;
         }

         BusesViewModel.SetBusArmed(chan, val);
      }

      /// <summary>
      /// erase all of the Update callbacks.  then use NotifyListeners() and everyone who listens to LinkedStateManager will stop listening
      /// </summary>
      public void RefreshListeners()
      {
         // Also drops callbacks from views still on screen, so they get no updates until they
         // register again.
         UpdateCallbacks.Clear();
      }

      /// <summary>
      /// call this whenever link data has changed and the rest of the code needs to be aware of it
      /// </summary>
      public void NotifyListeners()
      {
         // An exception from any callback ends the loop and is swallowed, so later callbacks are
         // skipped. The same happens if UpdateCallbacks is changed while the loop runs.
         try
         {
            //based on linked channel data we need to update our gui
            foreach (Action action in UpdateCallbacks)
            {
               action?.Invoke();
            }
         }
         catch (Exception)
         {
         }
      }

      /// <summary>
      /// this function requires the smarts of the LinkedStateManager
      /// use this function when you don't know if you need it or not
      /// 
      /// </summary>
      public bool GetSolo(EightSeriesSignals chan)
      {
         // A linked pair reads as soloed if either member is soloed. The partner is read only when
         // this channel is not soloed.
         bool linked = IsLinked_unknown(chan); //channel or buss

         bool isChannel = ((byte)chan < 32);
         bool isChecked = isChannel ? ChannelsViewModel.ChannelSettingsModel.GetSolo(chan) : BusesViewModel.GetSolo(chan) ;//channel or buss



         if (linked)
         {
            //check the buddy of the channel that was sent
            //convert this channel to it's linked even/odd partner
            EightSeriesSignals out1 = GetLinkedPair(chan);
            if (!isChecked)
            {
               return (isChannel) ? ChannelsViewModel.ChannelSettingsModel.GetSolo(out1) : BusesViewModel.GetSolo(out1);
            }
            return true;
         }
         return isChecked;
      }

      /// <summary>
      /// this function requires the smarts of the LinkedStateManager
      /// use this function when you don't know if you need it or not
      /// 
      /// </summary>
      public bool GetSolo_ignoreLinkedState(EightSeriesSignals chan)
      {
         // Reads only this channel's own solo flag, even when the channel is linked.
         bool isChannel = ((byte)chan < 32);
         bool isChecked = isChannel ? 
            ChannelsViewModel.ChannelSettingsModel.GetSolo(chan) :
            BusesViewModel.GetSolo(chan);

         return isChecked;
      }

      /// <summary>
      /// use this function to update any view that is linked
      /// </summary>
      /// <param name="isLinkedAndEven">true if it is linked and even</param>
      /// <param name="recordable">true if it is recordable</param>
      /// <param name="isLinkedAndEven_listeners">a list of views</param>
      public static void UpdateLinkedVisualState(bool isLinkedAndEven, bool recordable, params Xamarin.Forms.View[] isLinkedAndEven_listeners)
      {
         // Any exception ends the loop silently and leaves the remaining views unchanged. Null
         // entries are skipped.
         try//in case someone passes some crap to one of our listeners
         {
            //set  the other channel based upon the link state of the current channel
            for (int i = 0; i < isLinkedAndEven_listeners.Length; i++)
            {
               if (isLinkedAndEven_listeners[i] != null)
               {
                  Xamarin.Forms.View view = isLinkedAndEven_listeners[i];
                  // The second member of a linked pair is disabled, and every other view is
                  // enabled.
                  view.IsEnabled = !isLinkedAndEven;//disable the view

                  if (view is Xamarin.Forms.Switch)
                  {
                     Xamarin.Forms.Switch visual_element = (Xamarin.Forms.Switch)view;
                     if (visual_element.IsEnabled)
                     {
                        if (isLinkedAndEven)
                        {
                           (visual_element).ThumbColor = Xamarin.Forms.Color.Gray;
                        }
                        else
                        {
                           (visual_element).ThumbColor = Xamarin.Forms.Color.White;
                        }
                     }
                  }
                  else if (view is Xamarin.Forms.Button)
                  {
                     Xamarin.Forms.Button visual_element = (Xamarin.Forms.Button)view;
                     if (visual_element.IsEnabled)
                     {
                        if (isLinkedAndEven && recordable)
                        {
                           (visual_element).TextColor = Art.ChannelOffTextColor;
                        }
                        else
                        {
                           (visual_element).TextColor = Art.ChannelOnTextColor;
                        }
                     }
                  }
               }//end only the listeners not set as null will be affected
            }//end for
         }
         catch (Exception)
         {

         }
      }

      /// <summary>
      /// 
      /// finds out the linked state of the channel/bus
      /// 
      /// </summary>
      /// <param name="chan"></param>
      /// <returns></returns>
      public ChannelSettingsModel.LinkType GetChannelLinkType(EightSeriesSignals chan)
      {
         // Indexed by raw value into LinkedChannels, so bus values must also fall within that
         // array.
         return LinkedChannels[(byte)chan];
      }

      /// <summary>
      /// 
      /// sets the linkage of a channel or bus
      /// 
      /// makes sure that both members of a linked channel have the same linkage
      /// 
      /// even#/odd#
      /// 
      /// </summary>
      /// <param name="ch_in"></param>
      /// <param name="val"></param>
      public void SetChannelLinkType(EightSeriesSignals ch_in, ChannelSettingsModel.LinkType val)
      {
         // Both members are written before listeners are notified, so callbacks never see a pair
         // with mismatched link types.
         int mut_ch_in = (byte)ch_in;
         int ch_buddy = mut_ch_in;
         // The partner is computed as in GetLinkedPair: 6 pairs with 7, and 7 with 6.
         if ((mut_ch_in % 2) == 1)
         {
            ch_buddy -= 1;
         }
         else
         {
            ch_buddy += 1;
         }
         //set linked
         LinkedChannels[mut_ch_in] = val;
         //set buddy
         LinkedChannels[ch_buddy] = val;

         //tell our listeners that linked settings have changed
         NotifyListeners();
      }

      /// <summary>
      /// finds out whether an output bus is linked
      /// </summary>
      /// <param name="channel"></param>
      /// <returns></returns>
      public bool GetBusOutLinked(EightSeriesSignals channel)
      {

         // NumChannels returns false before the array is indexed.
         if (channel == EightSeriesSignals.NumChannels)
            return false;
         return LinkedBusesAndOutputs[(int)channel];
      }
   }
}
