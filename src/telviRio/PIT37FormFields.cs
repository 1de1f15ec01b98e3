/*
 * Holds a flat set of string values, one public field per form field, plus a class-level marker
 * that XmlSerializer writes as an attribute named type. Nothing here validates or converts values,
 * and every field except type starts as null until the code building the object fills it. When
 * serialized with XmlSerializer, each plain field becomes a child element named exactly like the
 * field, so renaming a field changes the XML output.
 */
using System.Windows.Forms;

using Ionic.Zip;
using System.Xml.Serialization;
using System.Xml;


using System.Security.Cryptography.X509Certificates;



namespace telviRio
{
    /// <summary>
    /// The class must stay public with its implicit parameterless constructor, because
    /// XmlSerializer can only handle public types it can create that way; adding only a constructor
    /// with parameters would stop serialization.
    /// </summary>
    public class PIT37FormFields
    {
        /// <summary>
        /// Every field is a public string rather than a property, so XmlSerializer picks each one
        /// up directly; a field left null is omitted from the output, while an empty string
        /// produces an empty element.
        /// </summary>
        public string typ;
        public string p1_;
        public string p1_3_subfield_;
        public string p1_3_subfield_2;
        public string p1_3_subfield_3;

        public string p2_;
        public string p2_3_subfield_;
        public string p2_3_subfield_2;
        public string p2_3_subfield_3;

        public string p6_;
        public string p7;
        public string p8;

        public string p9_subfield_0;
        public string p10_;
        public string p11;
        public string p12;
        public string p13;
        public string p14;
        public string p15;
        public string p16;
        public string p17;
        public string p18;
        public string p19;
        public string p20;
        public string p21;
        public string p22;
        public string p23;
        public string p24;
        public string p25;
        public string p26;
        public string p27;
        public string p28;
        public string p29;
        public string p30;
        public string p31;
        public string p32;
        public string p33;
        public string p34;
        public string p35;
        public string p36;

        public string p37_subfield_1;

        public string p38_subfield_1;
        public string p42;
        public string p43_subfield_1;

        public string p41;
        public string p44;
        public string p46;

        public string p47_subfield_1;
        public string p47_subfield_2;
        public string p48_subfield_1;
        public string p48_subfield_2;
        public string p51_subfield_1;
        public string p51_subfield_2;
        public string p52_subfield_1;
        public string p53;
        public string p57;
        public string p58_subfield_1;
        public string p56;
        public string p59_subfield_1;
        public string p59_subfield_2;
        public string p59_subfield_3;
        public string p59_subfield_4;
        public string p60_subfield_1;
        public string p60_subfield_2;
        public string p63_subfield_1;
        public string p63_subfield_2;
        public string p63_subfield_3;
        public string p63_subfield_4;
        public string p68_subfield_1;
        public string p69_subfield_1;
        public string p73;
        public string p74_subfield_1;
        public string p72;
        public string p75;
        public string p77;
        public string p78_subfield_1;
        public string p78_subfield_2;
        public string p79_subfield_1;
        public string p79_subfield_2;
        public string p82_subfield_1;
        public string p82_subfield_2;
        public string p83_subfield_1;
        public string p84;
        public string p88;
        public string p89_subfield_1;
        public string p87;
        public string p90_subfield_1;
        public string p90_subfield_2;
        public string p90_subfield_3;
        public string p90_subfield_4;
        public string p91_subfield_1;
        public string p91_subfield_2;
        public string p94_subfield_1;
        public string p94_subfield_2;
        public string p94_subfield_3;
        public string p94_subfield_4;
        public string p99_subfield_1;
        public string p100_subfield_1;
        public string p101_subfield_1;
        public string p102_subfield_1;

        public string odliczenia1;

        public string p105_subfield_1;

        public string p106_subfield_1;
        public string p107_subfield_1;
        public string p108;
        public string p114;
        public string p116_subfield_1;
        public string p117_subfield_1;
        public string p118_subfield_1;
        public string p119_subfield_1;
        public string odliczenia2;
        public string p120_subfield_1;
        public string p121_subfield_1;
        public string p123;
        public string p130_subfield_1;
        public string p131_subfield_1;
        public string p132;
        public string p133;
        public string p136;
        public string p137;

        /// <summary>
        /// Names that do not follow the pN pattern are serialized the same way as the others, so
        /// each element name is the field name exactly as written here.
        /// </summary>
        public string rect2783;
        public string rect2783_4;
        public string p141;
        public string p140;
        public string p142;
        public string p143;
        public string p144;
        public string p145;
        public string p146_;
        public string p147_;
        public string p148p151_subfield_0;
        public string p151_subfield_1;

        /// <summary>
        /// Because of this attribute, the value goes onto the root element as type="..." rather
        /// than into a child element. The initializer gives every new instance this value unless it
        /// is overwritten, so the output carries it even when all other fields are null.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute(AttributeName = "type")]
        public string type = "com.efile.data.FormFields";
    }
}
