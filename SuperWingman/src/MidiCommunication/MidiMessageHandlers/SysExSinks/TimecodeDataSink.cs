/*
 * Parses a complete timecode info message into a mode, a frame rate and three 4-byte timecode
 * slices, and hands them to the controller as one TimecodeUpdateArgs.
 */
using System;
using System.Linq;

using SuperWingman.Models.Timecode;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers.SysExSinks
{
    // to handle TelneMex.InfoMessage.Timecode message type
    class TimecodeDataSink : SystemExclusiveSinkBase
    {
        readonly MidiController controller;
        public TimecodeDataSink(MidiController cont)
        {
            controller = cont;
        }

        protected override void OnDataAppended()
        {
            CheckComplete();
        }

        void CheckComplete()
        {
            // Waits for 0xF7, then needs at least 22 bytes so that all three slices, up to byte
            // 20, exist.
            if (Data[Data.Count - 1] != 0xF7)
                return;

            // 0-5: data header
            // 6: timecode mode
            // 7: framerate
            // 8: skipped
            // 9-12: primary
            // 13-16: reference
            // 17-20: lock
            // 21: F7

            if (Data.Count <= 21)
                return;

            // Mode codes of 12 or more and frame-rate codes of 7 or more are both replaced by 255
            // before the enum casts.
            int curPoint = 6;

            // parse timecode mode
            TimecodeMode tMode = (TimecodeMode)(byte)((Data[curPoint] < 12) ? Data[curPoint] : 255);
            ++curPoint;

            // Parse framerate
            SupportedFrameRates fRate = (SupportedFrameRates)(byte)((Data[curPoint] < 7) ? Data[curPoint] : 255);
            // These two steps pass the frame-rate byte at 7 and the skipped byte at 8.
            // Take(curPoint + 4).Skip(curPoint) then yields the four bytes from curPoint, so the
            // slices are bytes 9–12, 13–16 and 17–20.
            curPoint++;
            curPoint++;

            // Parse timecode track 1
            TimecodeUpdate tUpdate1 = new TimecodeUpdate(Data.Take(curPoint + 4).Skip(curPoint).ToArray());
            curPoint += 4;

            // Parse timecode track 2
            TimecodeUpdate tUpdate2 = new TimecodeUpdate(Data.Take(curPoint + 4).Skip(curPoint).ToArray());
            curPoint += 4;

            // Parse timecode track 3
            TimecodeUpdate tUpdate3 = new TimecodeUpdate(Data.Take(curPoint + 4).Skip(curPoint).ToArray());

            var updateArgs = new TimecodeUpdateArgs(tMode, fRate, tUpdate1, tUpdate2, tUpdate3);
            controller.OnRecievedTimecodeUpdate(updateArgs);
        }
    }
}
