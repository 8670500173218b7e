// Stand-in replacing the maker's DOBS.Framework (own code written from its callers).
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DOBS.Framework
{
    /// <summary>
    /// The type of TextLogger.WriteLevel: a Loggers.eLevel that callers may also compare with
    /// plain numbers (WriteLevel &gt; 1) and assign from an eLevel. In XML it is the level's name,
    /// as &lt;WriteLevel&gt;INFO&lt;/WriteLevel&gt;.
    /// </summary>
    public struct LogLevel : IXmlSerializable
    {
        private Loggers.eLevel mLevel;

        public LogLevel(Loggers.eLevel pLevel)
        {
            mLevel = pLevel;
        }

        public static implicit operator LogLevel(Loggers.eLevel pLevel) => new LogLevel(pLevel);

        public static implicit operator Loggers.eLevel(LogLevel pLevel) => pLevel.mLevel;

        public static implicit operator int(LogLevel pLevel) => (int)pLevel.mLevel;

        public override string ToString() => mLevel.ToString();

        XmlSchema IXmlSerializable.GetSchema() => null;

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            mLevel = (Loggers.eLevel)Enum.Parse(typeof(Loggers.eLevel), reader.ReadElementContentAsString().Trim(), true);
        }

        void IXmlSerializable.WriteXml(XmlWriter writer) => writer.WriteString(mLevel.ToString());
    }
}
