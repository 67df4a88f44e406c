using System;
using System.IO;

namespace Dravilio
{
    public static class Serialization
    {
        /// <summary>
        /// Serialize an object into an XML string
        /// </summary>
        /// <param name="obj">Object to be serialized</param>
        /// <returns>string of the serialized XML data</returns>
        public static string XmlSerialize(object obj)
        {
            StringWriter tsw = new StringWriter();
            
                // The serializer is built for the runtime type of obj, not its declared type. A
                // null obj throws here.
                System.Xml.Serialization.XmlSerializer sm = new System.Xml.Serialization.XmlSerializer(obj.GetType());
                sm.Serialize(tsw, obj);
            
            return tsw.ToString();
        }
    }
}
