/*
 * Mutable media type entry: a name that defaults to empty, plus four numeric fields.
 */
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml;
using Windows.UI;

namespace BriroLia.Models
{
    public sealed class CustomMediaTypeItem
    {
        public string name { get; set; } = "";
        public double in1, in2, in3, in4;
    }
}
