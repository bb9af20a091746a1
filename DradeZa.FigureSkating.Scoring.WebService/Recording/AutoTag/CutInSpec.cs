/*
 * Plain settable data shape pairing a type code with an integer offset, plus description and
 * comment text.
 */
using System;
using System.Text.Json.Serialization;

namespace DradeZa.FigureSkating.Scoring.WebService.Recording.AutoTag
{
    public class CutInSpec
    {
        public string TypeCode { get; set; }
        public string Description { get; set; }
        public int Offset { get; set; }
        public string Comment { get; set; }
    }

   
}
