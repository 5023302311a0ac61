/*
 * Gathers one record's values in a dictionary keyed by 項目名, each setter writing a fixed set of
 * names, and keeps the 追加健診 pairs in a separate ordered list, since one record may have any number
 * of them. The handler reads values back through GetValue and the list through
 * GetUnitPriceOtherList. Clean empties both between records, otherwise a value from the previous
 * record would stay wherever the next record does not set it. A name never set reads as an empty
 * string, and that is how the handler finds an empty required item.
 */
using System.Collections.Generic;

namespace generateHcCC
{
    /// <summary>
    /// 決済データ: one record's values, kept under the CSV column names (項目名) that the handler
    /// reads them from; the template names the same names as {項目名}. 実施区分 comes from SetKubun.
    /// </summary>
    public class HcPrnDataPack
    {
        /// <summary>
        /// A later write to a name replaces the earlier one: 請求区分 is written by every
        /// SetCheckupCard method and by SetClaimType, so the last of those calls decides it.
        /// </summary>
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        /// <summary>
        /// Key is the unit price and value the code; unlike the dictionary this list keeps
        /// duplicates and insertion order, and the handler writes one element per pair in that
        /// order.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _unitPriceOtherList = new List<KeyValuePair<string, string>>();

        /// <summary>The value kept under a 項目名, empty where none is.</summary>
        public string GetValue(string name)
        {
            string value;
            // TryGetValue avoids the KeyNotFoundException the indexer would throw for a name never
            // set.
            return _values.TryGetValue(name, out value) ? value : "";
        }

        /// <summary>追加健診の (単価, コード) pairs, in the order they were added.</summary>
        public List<KeyValuePair<string, string>> GetUnitPriceOtherList()
        {
            return _unitPriceOtherList;
        }

        /// <summary>
        /// Names and values pair by position; fewer values than names throws
        /// IndexOutOfRangeException, and extra values are ignored.
        /// </summary>
        private void Put(string[] names, params string[] values)
        {
            for (int i = 0; i < names.Length; i++)
            {
                _values[names[i]] = values[i];
            }
        }

        /// <summary>
        /// Needed between records because both collections are reused by the handler for every
        /// record.
        /// </summary>
        public void Clean()
        {
            _values.Clear();
            _unitPriceOtherList.Clear();
        }

        public void SetKubun(string jisshiKubun)
        {
            Put(new[] { "実施区分" }, jisshiKubun);
        }

        public string GetJisshiKubun()
        {
            return GetValue("実施区分");
        }

        public void SetHoken(string hokenNo, string kigo, string bango)
        {
            Put(new[] { "受診者保険者番号", "受診者被保険者記号", "受診者被保険者番号" }, hokenNo, kigo, bango);
        }

        public string GetHokenNo()
        {
            return GetValue("受診者保険者番号");
        }

        public void SetDemographics(string postalCode, string address, string name, string sex, string birthday)
        {
            Put(new[] { "受診者郵便番号", "受診者住所", "受診者氏名", "受診者性別", "受診者生年月日" }, postalCode, address, name, sex, birthday);
        }

        public void SetOrgInfo(string orgNo, string name, string postalCode, string address, string phone)
        {
            Put(new[] { "健診機関番号", "健診機関名称", "健診機関郵便番号", "健診機関所在地", "健診機関電話番号" }, orgNo, name, postalCode, address, phone);
        }

        public string GetOrgNo()
        {
            return GetValue("健診機関番号");
        }

        public void SetJushinken(string expiry, string seiriNo)
        {
            Put(new[] { "受診券有効期限", "受診券整理番号" }, expiry, seiriNo);
        }

        /// <summary>
        /// The four SetCheckupCard methods share 請求区分 but each writes its own burden names, so
        /// calling several keeps all their burden values.
        /// </summary>
        public void SetCheckupCardBasic(string claimType, string burdenType, string burdenAmount, string burdenRate)
        {
            Put(new[] { "請求区分", "窓口負担区分基本的な健診", "窓口負担額基本的な健診", "窓口負担率基本的な健診" }, claimType, burdenType, burdenAmount, burdenRate);
        }

        public void SetCheckupCardDetail(string claimType, string burdenType, string burdenAmount, string burdenRate)
        {
            Put(new[] { "請求区分", "窓口負担区分詳細な健診", "窓口負担額詳細な健診", "窓口負担率詳細な健診" }, claimType, burdenType, burdenAmount, burdenRate);
        }

        public void SetCheckupCardOther(string claimType, string burdenType, string burdenAmount, string burdenRate)
        {
            Put(new[] { "請求区分", "窓口負担区分追加健診", "窓口負担額追加健診", "窓口負担率追加健診" }, claimType, burdenType, burdenAmount, burdenRate);
        }

        public void SetCheckupCardHumanDock(string claimType, string burdenType, string burdenAmount, string burdenRate, string burdenLimit)
        {
            Put(new[] { "請求区分", "窓口負担区分人間ドック", "窓口負担額人間ドック", "窓口負担率人間ドック", "窓口負担上限額人間ドック" }, claimType, burdenType, burdenAmount, burdenRate, burdenLimit);
        }

        public void SetClaimType(string claimType)
        {
            Put(new[] { "請求区分" }, claimType);
        }

        public void SetCommissionType(string commissionType)
        {
            Put(new[] { "委託料単価区分" }, commissionType);
        }

        public void SetUnitPriceBasic(string unitPrice)
        {
            Put(new[] { "基本的な健診単価" }, unitPrice);
        }

        /// <summary>
        /// Detailed checkups have four fixed numbered slots, unlike the additional ones, which go
        /// into the unbounded list.
        /// </summary>
        public void SetUnitPriceDetail1(string unitPrice, string code)
        {
            Put(new[] { "詳細な健診単価_1", "詳細健診コード_1" }, unitPrice, code);
        }

        public void SetUnitPriceDetail2(string unitPrice, string code)
        {
            Put(new[] { "詳細な健診単価_2", "詳細健診コード_2" }, unitPrice, code);
        }

        public void SetUnitPriceDetail3(string unitPrice, string code)
        {
            Put(new[] { "詳細な健診単価_3", "詳細健診コード_3" }, unitPrice, code);
        }

        public void SetUnitPriceDetail4(string unitPrice, string code)
        {
            Put(new[] { "詳細な健診単価_4", "詳細健診コード_4" }, unitPrice, code);
        }

        /// <summary>
        /// No check for a pair already present, so adding the same pair twice writes two elements.
        /// </summary>
        public void AddUnitPriceOtherList(string unitPrice, string code)
        {
            _unitPriceOtherList.Add(new KeyValuePair<string, string>(unitPrice, code));
        }

        public void SetPaymentForBasic(string payment)
        {
            Put(new[] { "窓口負担金額基本的な健診" }, payment);
        }

        public void SetPaymentForDetail(string payment)
        {
            Put(new[] { "窓口負担金額詳細な健診" }, payment);
        }

        public void SetPaymentForOther(string payment)
        {
            Put(new[] { "窓口負担金額追加健診" }, payment);
        }

        public void SetUnitAmount(string amount)
        {
            Put(new[] { "単価合計" }, amount);
        }

        public void SetPaymentAmount(string amount)
        {
            Put(new[] { "窓口負担金額合計" }, amount);
        }

        public void SetPaymentByOtherProgram(string amount)
        {
            Put(new[] { "他健診負担金額" }, amount);
        }

        public void SetClaimAmount(string amount)
        {
            Put(new[] { "請求金額" }, amount);
        }
    }
}
