/*
 * Writes an ASX version 3.0 XML playlist to a writable stream supplied by the caller, with one
 * ENTRY per media file in list order.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Axis.Core.Contracts;

namespace Shared.VideoProcessing.Export
{
    public static class AsxPlaylist
    {
        /// <summary>
        /// The parameter checks throw when any argument is null or the stream cannot be written. An
        /// empty file list still yields a playlist that holds only the title and the encoding
        /// parameter.
        /// </summary>
        public static void CreatePlaylist(Stream outputStream, string title, IReadOnlyList<string> mediaFiles, bool stripFilePath)
        {
            Parameter.RequiresNotNull(outputStream);
            Parameter.RequiresNotNull(title);
            Parameter.RequiresNotNull(mediaFiles);
            Parameter.Requires(outputStream.CanWrite);

            // No XML declaration is written; the encoding is named instead by the Param element
            // below. Disposing the writer flushes it, and CloseOutput keeps its default, so the
            // caller's stream stays open.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            settings.Indent = true;
            settings.Encoding = Encoding.UTF8;
            using (XmlWriter writer = XmlWriter.Create(outputStream, settings))
            {
                writer.WriteStartElement("ASX");
                writer.WriteAttributeString("VERSION", "3.0");

                writer.WriteStartElement("TITLE");
                // Only the bare name is kept for the title, so a title of C:\exports\case.asx
                // becomes case.
                writer.WriteString(Path.GetFileNameWithoutExtension(title));
                writer.WriteEndElement(); //TITLE

                writer.WriteStartElement("Param");
                writer.WriteAttributeString("Name", "encoding");
                writer.WriteAttributeString("Value", "UTF-8");
                writer.WriteEndElement(); //Param

                foreach (string fileName in mediaFiles)
                {
                    writer.WriteStartElement("ENTRY");
                    writer.WriteStartElement("TITLE");
                    writer.WriteString(Path.GetFileName(fileName));
                    writer.WriteEndElement(); //TITLE
                    writer.WriteStartElement("REF");
                    // With stripFilePath each reference holds only the file name, without its
                    // folders; otherwise the path is written exactly as given.
                    if (stripFilePath)
                    {
                        writer.WriteAttributeString("HREF", Path.GetFileName(fileName));
                    }
                    else
                    {
                        writer.WriteAttributeString("HREF", fileName);
                    }
                    writer.WriteEndElement();
                    writer.WriteEndElement(); //ENTRY
                }

                writer.WriteEndElement(); //ASX
            }
        }

    }
}
