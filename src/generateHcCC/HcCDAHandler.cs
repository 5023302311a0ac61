using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace generateHcCC
{
    /// <summary>
    /// Writes one claim file from the template: every attribute value {項目名} takes the value of
    /// the data pack, and the element that holds {追加健診単価} is written once per 追加健診 pair.
    /// </summary>
    public class HcCDAHandler
    {
        // 請求ファイルに必須の項目: an empty one is an error of the document.
        private static readonly string[] RequiredNames = { "健診機関番号", "受診者保険者番号", "受診券整理番号", "請求金額" };

        private readonly XmlDocument _template = new XmlDocument();
        private readonly HcPrnDataPack _dataPack = new HcPrnDataPack();
        private CDADocument _target;

        public HcCDAHandler(string templatePath)
        {
            _template.Load(templatePath);
        }

        public XmlDocument GetTemplate()
        {
            return _template;
        }

        public HcPrnDataPack GetPrnDataPack()
        {
            return _dataPack;
        }

        public void SetTargetDocument(CDADocument document)
        {
            _target = document;
        }

        /// <summary>
        /// Fills the target document from the data pack, checks it, and saves it as fileName +
        /// suffix + ".xml" where the level allows: always, only without errors, or never.
        /// </summary>
        public void write(string fileName, string suffix, CDAErrorLevelManager.OutputLevel level)
        {
            foreach (XmlNode element in _target.SelectNodes("//*[@*='{追加健診単価}']").Cast<XmlNode>().ToList())
            {
                foreach (KeyValuePair<string, string> pair in _dataPack.GetUnitPriceOtherList())
                {
                    XmlNode copy = element.CloneNode(true);
                    Fill(copy, name => name == "追加健診単価" ? pair.Key : name == "追加健診コード" ? pair.Value : _dataPack.GetValue(name));
                    element.ParentNode.InsertBefore(copy, element);
                }
                element.ParentNode.RemoveChild(element);
            }
            Fill(_target.DocumentElement, _dataPack.GetValue);

            foreach (string name in RequiredNames)
            {
                if (_dataPack.GetValue(name) == "")
                {
                    _target.IncrementError();
                    ErrorLogHandler.SetErrorMsg("!エラー: " + name + "が空である。");
                    ErrorLogHandler.SetErrorLevel("E");
                    ErrorLogHandler.OutLog();
                }
            }

            if (level == CDAErrorLevelManager.OutputLevel.L_ERR_AND_WARN_AND_NOTICE
                || level == CDAErrorLevelManager.OutputLevel.L_ERR_AND_WARN && _target.GetError() == 0)
            {
                _target.Save(fileName + suffix + ".xml");
            }
        }

        private static void Fill(XmlNode node, Func<string, string> valueOf)
        {
            foreach (XmlAttribute attribute in node.SelectNodes("descendant-or-self::*/@*"))
            {
                string value = attribute.Value;
                if (value.Length > 2 && value[0] == '{' && value[value.Length - 1] == '}')
                {
                    attribute.Value = valueOf(value.Substring(1, value.Length - 2));
                }
            }
        }
    }
}
