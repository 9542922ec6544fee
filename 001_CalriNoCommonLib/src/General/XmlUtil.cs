/*
 * Writes and edits XML files through XmlTextReader and XmlTextWriter. CreateXML writes a string to
 * a new file. The file-based UpdateXML renames the existing file to a backup and streams it
 * through the reader-writer overload into a new file under the original name. It then deletes the
 * backup or moves it back. That overload replaces, removes or appends one element named by a
 * comma-separated path. Both file methods log an exception, remove partial output and return
 * false.
 */
using System;
using System.Xml;

namespace CalriNo.CommonLib.General
{
    public class XmlUtil
    {
        public XmlUtil()
        {
        }

        /// <summary>
        /// Returns false without writing if the file already exists; the string goes out through
        /// WriteRaw, so it is not checked to be well-formed XML.
        /// </summary>
        public static bool CreateXML(string pstrFilename, string pstrIdentElementData)
        {
            System.IO.StreamWriter oWrite = null;
            XmlTextWriter oXmlWrite = null;

            try
            {
                if (System.IO.File.Exists(pstrFilename))
                {
                    return false;
                }

                oWrite = new System.IO.StreamWriter(pstrFilename);
                oXmlWrite = new XmlTextWriter(oWrite);

                oXmlWrite.WriteRaw(pstrIdentElementData);

                oXmlWrite.Close();
                oWrite.Close();
            }
            catch (Exception ex)
            {
                Logging.Instance.Log(LogLevel.Error, "Exception thrown in XmlUtil::CreateXML");
                Logging.Instance.Log(LogLevel.Error, ex.ToString());
                if (oXmlWrite != null)
                {
                    oXmlWrite.Close();
                }
                if (oWrite != null)
                {
                    oWrite.Close();
                }

                // Removes any partly written file so a failed call leaves nothing behind under
                // that name.
                if (System.IO.File.Exists(pstrFilename))
                {
                    System.IO.File.Delete(pstrFilename);
                }
                return false;
            }

            return true; // seems like it worked :)
        }

        /// <summary>
        /// Returns false if the file is missing. Example: settings.xml is renamed to
        /// settings_Read.xml in the same folder, read from there and rewritten as settings.xml. If
        /// settings_Read.xml already exists, File.Move throws; the catch finds no output opened and
        /// the original in place, so it returns false with the file untouched.
        /// </summary>
        public static bool UpdateXML(string pstrFilename, string pstrIdentElement, string pstrIdentElementData)
        {
            System.IO.StreamReader oRead = null;
            XmlTextReader oXmlRead = null;
            string strNewFileName = "";
            System.IO.StreamWriter oWrite = null;
            XmlTextWriter oXmlWrite = null;

            try
            {
                if (!System.IO.File.Exists(pstrFilename))
                {
                    return false;
                }

                strNewFileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(pstrFilename),
                                                        System.IO.Path.GetFileNameWithoutExtension(pstrFilename) + "_Read" +
                                                        System.IO.Path.GetExtension(pstrFilename));
                System.IO.File.Move(pstrFilename, strNewFileName);
                oRead = new System.IO.StreamReader(strNewFileName);
                oXmlRead = new XmlTextReader(oRead);
                // With a null resolver the reader fetches no external resources such as a
                // referenced DTD.
                oXmlRead.XmlResolver = null;

                oWrite = new System.IO.StreamWriter(pstrFilename);
                oXmlWrite = new XmlTextWriter(oWrite);


                // The readers and writers are closed before any file is deleted or moved, so the
                // output is flushed and the backup is no longer held open.
                UpdateXML(oXmlRead, oXmlWrite, pstrIdentElement, pstrIdentElementData);

                if (oXmlRead != null)
                {
                    oXmlRead.Close();
                }
                if (oRead != null)
                {
                    oRead.Close();
                }

                if (oXmlWrite != null)
                {
                    oXmlWrite.Close();
                }
                if (oWrite != null)
                {
                    oWrite.Close();
                }

                // The backup is deleted only if a file now exists under the original name;
                // otherwise it is moved back and false is returned.
                if (strNewFileName.Length > 0)
                {
                    if (System.IO.File.Exists(pstrFilename))
                    {
                        System.IO.File.Delete(strNewFileName);
                    }
                    else
                    {
                        System.IO.File.Move(strNewFileName, pstrFilename);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Log(LogLevel.Error, "Exception thrown in XmlUtil::UpdateXML");
                Logging.Instance.Log(LogLevel.Error, ex.ToString());
                if (oXmlRead != null)
                {
                    oXmlRead.Close();
                }
                if (oRead != null)
                {
                    oRead.Close();
                }
                if (oXmlWrite != null)
                {
                    oXmlWrite.Close();
                }
                if (oWrite != null)
                {
                    oWrite.Close();
                }

                // The partial output, if one was opened, is deleted first so the backup can be
                // moved back under the original name; a file that was never moved aside stays.
                if (oWrite != null && System.IO.File.Exists(pstrFilename))
                {
                    System.IO.File.Delete(pstrFilename);
                }
                if (strNewFileName.Length > 0 && !System.IO.File.Exists(pstrFilename))
                {
                    System.IO.File.Move(strNewFileName, pstrFilename);
                }
                return false;
            }

            return true; // seems like it worked :)
        }

        /// <summary>
        /// Copies poRead to poWrite while walking a path such as "Config,Settings". Start tags on
        /// the path are written with their attributes, and other nodes are copied whole. The last
        /// path element is skipped, tags included, and pstrIdentElementData is written raw in its
        /// place, so the data must hold the full element; null or empty data removes it. If no
        /// match is found, the data goes before the end tag of the innermost path element entered.
        /// </summary>
        public static void UpdateXML(XmlTextReader poRead, XmlTextWriter poWrite, string pstrIdentElement, string pstrIdentElementData)
        {
            char[] acSeparators = { ',' };
            string[] astrIdentElement = pstrIdentElement.Split(acSeparators);
            // iCurLevel is the path index of the next name to enter; it rises only while below the
            // last index, so it stays inside the array.
            int iCurLevel = 0;
            int iFoundElement = -1;
            bool bFoundData = false;

            poRead.Read(); // take the raw xml and remove the prolog so EOF isn't signaled

            do
            {
                iFoundElement = -1;
                if(!poRead.EOF)
                {
                    // Matches the node's name against the path from the current level back to 0,
                    // so both the next element to enter and end tags of elements already entered
                    // are recognised; string.CompareTo compares by the current culture.
                    for (int iLevel = iCurLevel; iLevel >= 0; iLevel--)
                    {
                        if (poRead.Name.CompareTo(astrIdentElement[iLevel]) == 0)
                        {
                            iFoundElement = iLevel;
                            break;
                        }
                    }
                }
                // write all elements until it's an element we want
                while (poRead.EOF == false && (poRead.NodeType != XmlNodeType.Element && poRead.NodeType != XmlNodeType.EndElement || iFoundElement == -1))
                {
                    // WriteNode copies the current node, including a whole element subtree, and
                    // moves the reader past it.
                    poWrite.WriteNode(poRead, true);

                    iFoundElement = -1;
                    if (!poRead.EOF)
                    {
                        for (int iLevel = iCurLevel; iLevel >= 0; iLevel--)
                        {
                            if (poRead.Name.CompareTo(astrIdentElement[iLevel]) == 0)
                            {
                                iFoundElement = iLevel;
                                break;
                            }
                        }
                    }
                }

                // we've got an element
                if (poRead.EOF == false)
                {
                    // conclusion of the section
                    if (poRead.NodeType == XmlNodeType.EndElement)
                    {
                        // A path element is closing without the target having been met inside it,
                        // so the data is added as its last child.
                        if (!bFoundData)
                        {
                            if (pstrIdentElementData != null && pstrIdentElementData.Length > 0)
                            {
                                poWrite.WriteRaw(pstrIdentElementData);
                            }
                            bFoundData = true;
                        }
                        poWrite.WriteEndElement();
                        if (iCurLevel > 0 )
                        {
                            iCurLevel--; 
                        }
                        poRead.Read();
                    }
                    else if (iCurLevel + 1 == astrIdentElement.Length) // entering the section we want to replace, but replace it w/ what we have
                    {
                        // An empty element (<Settings/>) has no contents and no closing tag to skip.
                        if (!poRead.IsEmptyElement)
                        {
                            poRead.Read();
                            while (poRead.NodeType != XmlNodeType.EndElement || poRead.Name.CompareTo(astrIdentElement[iCurLevel]) != 0)
                            {
                                poRead.Read(); // read until it's the end of the element section we are working with
                            }
                        }
                        if (pstrIdentElementData != null && pstrIdentElementData.Length > 0)
                        {
                            poWrite.WriteRaw(pstrIdentElementData);
                        }
                        // The level drops back one step, so a later sibling with the target's name
                        // is no longer matched and is copied unchanged; only the first one is
                        // replaced.
                        if (iCurLevel > 0 )
                        {
                            iCurLevel--; 
                        }
                        poRead.Read();
                        bFoundData = true;
                    }
                    // we have something that is part of the identified element string
                    else
                    {
                        // write the start element and copy its attributes unchanged
                        poWrite.WriteStartElement(astrIdentElement[iCurLevel]);
                        poWrite.WriteAttributes(poRead, true);
                        iCurLevel++;
                        poRead.Read();
                    }
                }
            }
            while (!poRead.EOF);
        }
    }
}
