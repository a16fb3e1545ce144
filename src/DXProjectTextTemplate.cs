/*
 * Pairs a text renderer with sample text for previewing; the constructor fills both, so neither
 * starts null.
 */
using System.Xml.Serialization;

namespace CyvaNex
{
    public class DXProjectTextTemplate : DXProjectElement
    {
        public DXTextRenderer            TextRenderer{get;set;}
        public string                      SampleText{get;set;}
        
        public DXProjectTextTemplate(){
            this.SampleText             = @"Sample Text";
            this.TextRenderer           = new DXTextRenderer();
        }
    }
}
