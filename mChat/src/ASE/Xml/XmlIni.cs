/*
 * Stores program settings as attributes on nested elements of an XML file whose root element is
 * named Program.XmlIni, and addresses each element with a slash-separated path of child names.
 * Every read, write and delete loads the whole file from disk, and every successful change saves
 * the whole document back, so the file name is the only state kept between calls. The typed read
 * and write methods turn values into text and back and delegate to ReadString and WriteString. An
 * empty attribute name stands for the attribute called key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Reflection;


namespace ASE.Xml
{
    /// <summary>
    /// Xml ini 文件读取类信息
    /// </summary>
    public class XmlIni
    {
        /// <summary>
        /// Shared instance, created on the first read of Instance with the default constructor and
        /// therefore bound to program.config.
        /// </summary>
        private static XmlIni _instance;
        /// <summary>
        /// 获取共享实例
        /// </summary>
        public static XmlIni Instance
        {
            get
            {
                if (_instance == null) _instance = new XmlIni();
                return _instance;
            }
        }


        /// <summary>
        /// Xml初始化文件名称
        /// </summary>
        private string _fileName = "";

        /// <summary>
        /// 使用当前执行文件的路径以program.config为文件名创建
        /// </summary>
        public XmlIni()
        {
            // The file name is the directory part of the executing assembly's CodeBase with
            // \program.config appended; the file is not opened or created here.
            _fileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase) + "\\program.config";
        }


        /// <summary>
        /// Uses the given file name as is; the file need not exist before the first write.
        /// </summary>
        public XmlIni(string fileName)
        {
            _fileName = fileName;
        }

        /// <summary>
        /// 从xml文件的节点里面读取某个key属性的值
        /// </summary>
        /// <param name="path">文件相对于根点Program.XmlIni的路径</param>
        /// <param name="attribute">key的名称</param>
        /// <param name="defaultValue">当key不存在时返回的默认值</param>
        /// <returns>如果存在的话，则返回key的值，否则返回默认值</returns>
        public string ReadString(string path, string attribute, string defaultValue)
        {
            // Each slash-separated segment names one child element below the root, so "Net/Server"
            // addresses the Server element inside Net inside Program.XmlIni.
            string[] levelKeys = path.Split(new char[]{'/'});
            if (levelKeys == null) return defaultValue;
            if (levelKeys.Length == 0) return defaultValue;
            if (!File.Exists(_fileName)) return defaultValue;

            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external resources referenced by the document are not fetched
            // while loading.
            xmlDoc.XmlResolver = null;
            // Load throws if the file is not well-formed XML, and that exception is not caught
            // here.
            xmlDoc.Load(_fileName);

            XmlNode location = xmlDoc["Program.XmlIni"];
            for (int i = 0; i < levelKeys.Length; i++)
            {
                // Checked before indexing because a missing root or a missing intermediate element
                // leaves location null; the indexer returns the first child element with that
                // name.
                if (location == null) return defaultValue;
                location = location[levelKeys[i]];
            }
            // Covers the final segment, which the loop resolves but does not check.
            if (location == null) return defaultValue;
            if (attribute == "") attribute = "key";
            XmlAttribute attr = location.Attributes[attribute];
            if (attr == null) return defaultValue;
            // An attribute that exists but has an empty value is treated like a missing one and
            // yields defaultValue.
            if (attr.Value == "") return defaultValue;
            return attr.Value;
        }




        public int WriteString(string path, string attribute, string value)
        {
            string[] levelKeys = path.Split(new char[] {'/'});
            if (levelKeys == null) return -1;
            if (levelKeys.Length == 0) return -2;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            // A missing file is not an error here: the document starts empty and the Save below
            // creates the file.
            if (File.Exists(_fileName))
            {
                xmlDoc.Load(_fileName);
            }
            XmlNode location = xmlDoc["Program.XmlIni"];
            if (location == null)
            {
                location = xmlDoc.CreateNode(XmlNodeType.Element, "Program.XmlIni", "");
                xmlDoc.AppendChild(location);
            }
            // Every missing element on the path is created and appended as the last child of its
            // parent, so writing to "A/B" in an empty document builds both A and B.
            for (int i = 0; i < levelKeys.Length; i++)
            {
                XmlNode node = location[levelKeys[i]];
                if (node == null)
                {
                    node = xmlDoc.CreateNode(XmlNodeType.Element, levelKeys[i], "");
                    location.AppendChild(node);
                }
                location = node;
            }
            if (attribute == "") attribute = "key";
            XmlAttribute attr = location.Attributes[attribute];
            if (attr == null)
            {
                attr = xmlDoc.CreateAttribute(attribute);
                location.Attributes.Append(attr);
            }
            // Any existing value is overwritten, and the document is saved after each write;
            // exceptions from Save reach the caller.
            attr.Value = value;
            xmlDoc.Save(_fileName);
            return 0;
        }


        public int ReadInt(string path, string attribute, int defaultValue)
        {
            // The default goes through ToString and back through int.Parse, so a missing value
            // returns defaultValue, while stored text that is not an integer makes int.Parse throw
            // FormatException.
            return int.Parse(ReadString(path, attribute, defaultValue.ToString()));
        }


        public int WriteInt(string path, string attribute, int value)
        {
            return WriteString(path, attribute, value.ToString());
        }


        public long ReadLong(string path, string attribute, long defaultValue)
        {
            return long.Parse(ReadString(path, attribute, defaultValue.ToString()));
        }


        public int WriteLong(string path, string attribute, long value)
        {
            return WriteString(path, attribute, value.ToString());
        }


        public DateTime ReadDateTime(string path, string attribute, DateTime defaultValue)
        {
            // The default and the stored text are both formatted and parsed with the current
            // culture, so the stored text must match that culture's date format.
            return DateTime.Parse(ReadString(path, attribute, defaultValue.ToString()));
        }


        public int WriteDateTime(string path, string attribute, DateTime value)
        {
            return WriteString(path, attribute, value.ToString());
        }
        #region 重载方法
        /// <summary>
        /// 读取属性值
        /// </summary>
        /// <param name="path">节点路径</param>
        /// <param name="defaultValue">默认值</param>
        /// <returns></returns>
        public string ReadString(string path, string defaultValue)
        {
            // An empty attribute name is replaced by key inside ReadString.
            return ReadString(path, "", defaultValue);
        }

        /// <summary>
        /// 写入属性值
        /// </summary>
        /// <param name="path">节点路径</param>
        /// <param name="value">值</param>
        public int WriteString(string path, string value)
        {
            return WriteString(path, "", value);
        }


        /// <summary>
        /// 读取属性值
        /// </summary>
        /// <param name="path">节点路径</param>
        /// <param name="defaultValue">默认值</param>
        /// <returns></returns>
        public int ReadInt(string path, int defaultValue)
        {
            return int.Parse(ReadString(path, "", defaultValue.ToString()));
        }


        public int WriteInt(string path, int value)
        {
            return WriteString(path, "", value.ToString());
        }



        public long ReadLong(string path, long defaultValue)
        {
            return long.Parse(ReadString(path, defaultValue.ToString()));
        }



        public int WriteLong(string path, long value)
        {
            return WriteString(path, value.ToString());
        }



        public DateTime ReadDateTime(string path, DateTime defaultValue)
        {
            return DateTime.Parse(ReadString(path, defaultValue.ToString()));
        }


        public int WriteDateTime(string path, long value)
        {
            return WriteString(path, value.ToString());
        }

        #region 没有默认值的读取方法
        /// <summary>
        /// 读取属性值
        /// </summary>
        /// <param name="path">节点路径</param>
        /// <returns></returns>
        public string ReadString(string path)
        {
            // Returns an empty string when the file, an element on the path or the key attribute
            // is missing.
            return ReadString(path, "", "");
        }

        public int ReadInt(string path)
        {
            // A missing value yields 0 through the default text "0".
            return int.Parse(ReadString(path,"","0"));
        }

        public long ReadLong(string path)
        {
            return long.Parse(ReadString(path, "0"));
        }

        public DateTime ReadDateTime(string path)
        {
            // A missing value yields DateTime.MinValue, formatted and parsed back with the current
            // culture.
            return DateTime.Parse(ReadString(path, DateTime.MinValue.ToString()));
        }
        #endregion
        #endregion
        
        #region 删除属性
        /// <summary>
        /// 从xml文件中删除指定路径上的属性
        /// </summary>
        /// <param name="path">节点路径</param>
        /// <param name="attribute">属性名</param>
        /// <returns>成功返回0否则返回其它</returns>
        public int Delete(string path, string attribute)
        {
            // Each failure has its own code: -3 when the file is missing, -4 when the root or an
            // intermediate element is missing, -5 when the final element is missing, -6 when the
            // attribute is missing; 0 means the attribute was removed and the file saved.
            string[] levelKeys = path.Split(new char[] { '/' });
            if (levelKeys == null) return -1;
            if (levelKeys.Length == 0) return -2;
            if (!File.Exists(_fileName)) return -3;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(_fileName);

            XmlNode location = xmlDoc["Program.XmlIni"];
            for (int i = 0; i < levelKeys.Length; i++)
            {
                if (location == null) return -4;
                location = location[levelKeys[i]];
            }
            if (location == null) return -5;
            if (attribute == "") attribute = "key";
            XmlAttribute attr = location.Attributes[attribute];
            if (attr == null) return -6;
            // Only the attribute is removed; the element stays in place even with no attributes
            // left.
            location.Attributes.Remove(attr);
            xmlDoc.Save(_fileName);
            return 0;
        }

        /// <summary>
        /// 从xml文件中删除指定的节点及其属性
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public int Delete(string path)
        {
            string[] levelKeys = path.Split(new char[] { '/' });
            if (levelKeys == null) return -1;
            if (levelKeys.Length == 0) return -2;
            if (!File.Exists(_fileName)) return -3;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(_fileName);

            XmlNode location = xmlDoc["Program.XmlIni"];
            // Example for "A/B": at i = 0 location moves to A; at i = 1, if A has a child B, the
            // first such B and everything under it is removed, the file is saved and 0 is
            // returned, but if A is missing, i = 1 sees null and returns -4.
            for (int i = 0; i < levelKeys.Length; i++)
            {
                if (location == null) return -4;
                if (i == levelKeys.Length - 1 && location[levelKeys[i]] != null)
                {
                    location.RemoveChild(location[levelKeys[i]]);
                    xmlDoc.Save(_fileName);
                    return 0;
                }
                location = location[levelKeys[i]];
            }

            // Reached only when the last element is absent: the final step moves location to null
            // and the loop ends.
            return -5;
        }

        #endregion

       
    }
}
