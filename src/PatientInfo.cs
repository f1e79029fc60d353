using System.Collections.Generic;

namespace EvriTix.Bubble
{
    // The patient whose chart is open in the chart program, as its last event named them.
    internal class PatientInfo
    {
        public readonly string PatNum, Name;
        readonly string source;

        public PatientInfo(string patNum, string name, string source)
        {
            PatNum = patNum; Name = name; this.source = source;
        }

        // The page's "patient" message; BubbleApp retypes it for the app windows.
        public Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                { "type", "patient" }, { "patNum", PatNum }, { "name", Name }, { "source", source }
            };
        }
    }
}
