/*
 * Kinds of sound report value, as given by IReportField.FieldType: plain text, an index, or a
 * date.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using Xamarin.Forms;
using SuperWingman.MidiCommunication;
using SuperWingman.ViewModels;

namespace SuperWingman.Models.SoundReportsModel
{
    public enum ReportFieldType
    {
        StringField,
        IndexField,
        DateField
    }
}
