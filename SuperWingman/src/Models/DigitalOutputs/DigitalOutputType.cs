/*
 * Digital output kinds; NumTypes equals 3, the count of the kinds before it.
 */
namespace SuperWingman.Models.DigitalOutputs
{
    public enum DigitalOutputType
    {
        AES = 0,
        Dante,
        USB,
        NumTypes
    }
}
