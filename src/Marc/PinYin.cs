/*
 * Turns a string into space-separated tokens, one per character. ExecConvertStrToPy builds the
 * syllable table with ExecCreateDictionary, takes each character's code with Strings.Asc, and
 * passes that code and the table to ExecConvertHzToPy. That method returns codes from 1 to 159,
 * and codes outside the table's range, as the character itself. For a code inside the range it
 * returns the key of the entry with the largest starting value not above the code, with the first
 * letter upper-cased. Both public methods catch, log through Common.ErrorProcessor and return what
 * they had built so far instead of throwing.
 */
namespace CalvaZa.Marc
{
    using Microsoft.VisualBasic;
    using System;
    using System.Collections;

    public class PinYin
    {
        /// <summary>
        /// Builds the lookup table. Each key is a lower-case syllable and each value is the lowest
        /// code that ExecConvertHzToPy maps to it, so an entry covers codes from its value up to
        /// just below the next larger value. Values rise in the order the entries are added, but
        /// SortedList keeps its entries ordered by key, so index order and value order can differ.
        /// A fresh list is built on every call.
        /// </summary>
        private static SortedList ExecCreateDictionary()
        {
            // Add throws ArgumentException on a repeated key, so each syllable may appear only
            // once; a duplicate would make every ExecConvertStrToPy call log an error and return
            // an empty string.
            SortedList list = new SortedList();
            // This is the smallest value in the table, and ExecConvertHzToPy uses the same number
            // as the low end of its range check, so any code in that range has at least one
            // qualifying entry.
            list.Add("a", -20319);
            list.Add("ai", -20317);
            list.Add("an", -20304);
            list.Add("ang", -20295);
            list.Add("ao", -20292);
            list.Add("ba", -20283);
            list.Add("bai", -20265);
            list.Add("ban", -20257);
            list.Add("bang", -20242);
            list.Add("bao", -20230);
            list.Add("bei", -20051);
            list.Add("ben", -20036);
            list.Add("beng", -20032);
            list.Add("bi", -20026);
            list.Add("bian", -20002);
            list.Add("biao", -19990);
            list.Add("bie", -19986);
            list.Add("bin", -19982);
            list.Add("bing", -19976);
            list.Add("bo", -19805);
            list.Add("bu", -19784);
            list.Add("ca", -19775);
            list.Add("cai", -19774);
            list.Add("can", -19763);
            list.Add("cang", -19756);
            list.Add("cao", -19751);
            list.Add("ce", -19746);
            list.Add("ceng", -19741);
            list.Add("cha", -19739);
            list.Add("chai", -19728);
            list.Add("chan", -19725);
            list.Add("chang", -19715);
            list.Add("chao", -19540);
            list.Add("che", -19531);
            list.Add("chen", -19525);
            list.Add("cheng", -19515);
            list.Add("chi", -19500);
            list.Add("chong", -19484);
            list.Add("chou", -19479);
            list.Add("chu", -19467);
            list.Add("chuai", -19289);
            list.Add("chuan", -19288);
            list.Add("chuang", -19281);
            list.Add("chui", -19275);
            list.Add("chun", -19270);
            list.Add("chuo", -19263);
            list.Add("ci", -19261);
            list.Add("cong", -19249);
            list.Add("cou", -19243);
            list.Add("cu", -19242);
            list.Add("cuan", -19238);
            list.Add("cui", -19235);
            list.Add("cun", -19227);
            list.Add("cuo", -19224);
            list.Add("da", -19218);
            list.Add("dai", -19212);
            list.Add("dan", -19038);
            list.Add("dang", -19023);
            list.Add("dao", -19018);
            list.Add("de", -19006);
            list.Add("deng", -19003);
            list.Add("di", -18996);
            list.Add("dian", -18977);
            list.Add("diao", -18961);
            list.Add("die", -18952);
            list.Add("ding", -18783);
            list.Add("diu", -18774);
            list.Add("dong", -18773);
            list.Add("dou", -18763);
            list.Add("du", -18756);
            list.Add("duan", -18741);
            list.Add("dui", -18735);
            list.Add("dun", -18731);
            list.Add("duo", -18722);
            list.Add("e", -18710);
            list.Add("en", -18697);
            list.Add("er", -18696);
            list.Add("fa", -18526);
            list.Add("fan", -18518);
            list.Add("fang", -18501);
            list.Add("fei", -18490);
            list.Add("fen", -18478);
            list.Add("feng", -18463);
            list.Add("fo", -18448);
            list.Add("fou", -18447);
            list.Add("fu", -18446);
            list.Add("ga", -18239);
            list.Add("gai", -18237);
            list.Add("gan", -18231);
            list.Add("gang", -18220);
            list.Add("gao", -18211);
            list.Add("ge", -18201);
            list.Add("gei", -18184);
            list.Add("gen", -18183);
            list.Add("geng", -18181);
            list.Add("gong", -18012);
            list.Add("gou", -17997);
            list.Add("gu", -17988);
            list.Add("gua", -17970);
            list.Add("guai", -17964);
            list.Add("guan", -17961);
            list.Add("guang", -17950);
            list.Add("gui", -17947);
            list.Add("gun", -17931);
            list.Add("guo", -17928);
            list.Add("ha", -17922);
            list.Add("hai", -17759);
            list.Add("han", -17752);
            list.Add("hang", -17733);
            list.Add("hao", -17730);
            list.Add("he", -17721);
            list.Add("hei", -17703);
            list.Add("hen", -17701);
            list.Add("heng", -17697);
            list.Add("hong", -17692);
            list.Add("hou", -17683);
            list.Add("hu", -17676);
            list.Add("hua", -17496);
            list.Add("huai", -17487);
            list.Add("huan", -17482);
            list.Add("huang", -17468);
            list.Add("hui", -17454);
            list.Add("hun", -17433);
            list.Add("huo", -17427);
            list.Add("ji", -17417);
            list.Add("jia", -17202);
            list.Add("jian", -17185);
            list.Add("jiang", -16983);
            list.Add("jiao", -16970);
            list.Add("jie", -16942);
            list.Add("jin", -16915);
            list.Add("jing", -16733);
            list.Add("jiong", -16708);
            list.Add("jiu", -16706);
            list.Add("ju", -16689);
            list.Add("juan", -16664);
            list.Add("jue", -16657);
            list.Add("jun", -16647);
            list.Add("ka", -16474);
            list.Add("kai", -16470);
            list.Add("kan", -16465);
            list.Add("kang", -16459);
            list.Add("kao", -16452);
            list.Add("ke", -16448);
            list.Add("ken", -16433);
            list.Add("keng", -16429);
            list.Add("kong", -16427);
            list.Add("kou", -16423);
            list.Add("ku", -16419);
            list.Add("kua", -16412);
            list.Add("kuai", -16407);
            list.Add("kuan", -16403);
            list.Add("kuang", -16401);
            list.Add("kui", -16393);
            list.Add("kun", -16220);
            list.Add("kuo", -16216);
            list.Add("la", -16212);
            list.Add("lai", -16205);
            list.Add("lan", -16202);
            list.Add("lang", -16187);
            list.Add("lao", -16180);
            list.Add("le", -16171);
            list.Add("lei", -16169);
            list.Add("leng", -16158);
            list.Add("li", -16155);
            list.Add("lia", -15959);
            list.Add("lian", -15958);
            list.Add("liang", -15944);
            list.Add("liao", -15933);
            list.Add("lie", -15920);
            list.Add("lin", -15915);
            list.Add("ling", -15903);
            list.Add("liu", -15889);
            list.Add("long", -15878);
            list.Add("lou", -15707);
            list.Add("lu", -15701);
            // Sorted by key, "lv" lands after "luo", yet its value -15681 lies below that of
            // "luan" (-15667). The lookup scans every entry, so it does not depend on list order.
            // A code of -15670 picks "lv", because -15681 is the largest value not above it.
            list.Add("lv", -15681);
            list.Add("luan", -15667);
            list.Add("lue", -15661);
            list.Add("lun", -15659);
            list.Add("luo", -15652);
            list.Add("ma", -15640);
            list.Add("mai", -15631);
            list.Add("man", -15625);
            list.Add("mang", -15454);
            list.Add("mao", -15448);
            list.Add("me", -15436);
            list.Add("mei", -15435);
            list.Add("men", -15419);
            list.Add("meng", -15416);
            list.Add("mi", -15408);
            list.Add("mian", -15394);
            list.Add("miao", -15385);
            list.Add("mie", -15377);
            list.Add("min", -15375);
            list.Add("ming", -15369);
            list.Add("miu", -15363);
            list.Add("mo", -15362);
            list.Add("mou", -15183);
            list.Add("mu", -15180);
            list.Add("na", -15165);
            list.Add("nai", -15158);
            list.Add("nan", -15153);
            list.Add("nang", -15150);
            list.Add("nao", -15149);
            list.Add("ne", -15144);
            list.Add("nei", -15143);
            list.Add("nen", -15141);
            list.Add("neng", -15140);
            list.Add("ni", -15139);
            list.Add("nian", -15128);
            list.Add("niang", -15121);
            list.Add("niao", -15119);
            list.Add("nie", -15117);
            list.Add("nin", -15110);
            list.Add("ning", -15109);
            list.Add("niu", -14941);
            list.Add("nong", -14937);
            list.Add("nu", -14933);
            list.Add("nv", -14930);
            list.Add("nuan", -14929);
            list.Add("nue", -14928);
            list.Add("nuo", -14926);
            list.Add("o", -14922);
            list.Add("ou", -14921);
            list.Add("pa", -14914);
            list.Add("pai", -14908);
            list.Add("pan", -14902);
            list.Add("pang", -14894);
            list.Add("pao", -14889);
            list.Add("pei", -14882);
            list.Add("pen", -14873);
            list.Add("peng", -14871);
            list.Add("pi", -14857);
            list.Add("pian", -14678);
            list.Add("piao", -14674);
            list.Add("pie", -14670);
            list.Add("pin", -14668);
            list.Add("ping", -14663);
            list.Add("po", -14654);
            list.Add("pu", -14645);
            list.Add("qi", -14630);
            list.Add("qia", -14594);
            list.Add("qian", -14429);
            list.Add("qiang", -14407);
            list.Add("qiao", -14399);
            list.Add("qie", -14384);
            list.Add("qin", -14379);
            list.Add("qing", -14368);
            list.Add("qiong", -14355);
            list.Add("qiu", -14353);
            list.Add("qu", -14345);
            list.Add("quan", -14170);
            list.Add("que", -14159);
            list.Add("qun", -14151);
            list.Add("ran", -14149);
            list.Add("rang", -14145);
            list.Add("rao", -14140);
            list.Add("re", -14137);
            list.Add("ren", -14135);
            list.Add("reng", -14125);
            list.Add("ri", -14123);
            list.Add("rong", -14122);
            list.Add("rou", -14112);
            list.Add("ru", -14109);
            list.Add("ruan", -14099);
            list.Add("rui", -14097);
            list.Add("run", -14094);
            list.Add("ruo", -14092);
            list.Add("sa", -14090);
            list.Add("sai", -14087);
            list.Add("san", -14083);
            list.Add("sang", -13917);
            list.Add("sao", -13914);
            list.Add("se", -13910);
            list.Add("sen", -13907);
            list.Add("seng", -13906);
            list.Add("sha", -13905);
            list.Add("shai", -13896);
            list.Add("shan", -13894);
            list.Add("shang", -13878);
            list.Add("shao", -13870);
            list.Add("she", -13859);
            list.Add("shen", -13847);
            list.Add("sheng", -13831);
            list.Add("shi", -13658);
            list.Add("shou", -13611);
            list.Add("shu", -13601);
            list.Add("shua", -13406);
            list.Add("shuai", -13404);
            list.Add("shuan", -13400);
            list.Add("shuang", -13398);
            list.Add("shui", -13395);
            list.Add("shun", -13391);
            list.Add("shuo", -13387);
            list.Add("si", -13383);
            list.Add("song", -13367);
            list.Add("sou", -13359);
            list.Add("su", -13356);
            list.Add("suan", -13343);
            list.Add("sui", -13340);
            list.Add("sun", -13329);
            list.Add("suo", -13326);
            list.Add("ta", -13318);
            list.Add("tai", -13147);
            list.Add("tan", -13138);
            list.Add("tang", -13120);
            list.Add("tao", -13107);
            list.Add("te", -13096);
            list.Add("teng", -13095);
            list.Add("ti", -13091);
            list.Add("tian", -13076);
            list.Add("tiao", -13068);
            list.Add("tie", -13063);
            list.Add("ting", -13060);
            list.Add("tong", -12888);
            list.Add("tou", -12875);
            list.Add("tu", -12871);
            list.Add("tuan", -12860);
            list.Add("tui", -12858);
            list.Add("tun", -12852);
            list.Add("tuo", -12849);
            list.Add("wa", -12838);
            list.Add("wai", -12831);
            list.Add("wan", -12829);
            list.Add("wang", -12812);
            list.Add("wei", -12802);
            list.Add("wen", -12607);
            list.Add("weng", -12597);
            list.Add("wo", -12594);
            list.Add("wu", -12585);
            list.Add("xi", -12556);
            list.Add("xia", -12359);
            list.Add("xian", -12346);
            list.Add("xiang", -12320);
            list.Add("xiao", -12300);
            list.Add("xie", -12120);
            list.Add("xin", -12099);
            list.Add("xing", -12089);
            list.Add("xiong", -12074);
            list.Add("xiu", -12067);
            list.Add("xu", -12058);
            list.Add("xuan", -12039);
            list.Add("xue", -11867);
            list.Add("xun", -11861);
            list.Add("ya", -11847);
            list.Add("yan", -11831);
            list.Add("yang", -11798);
            list.Add("yao", -11781);
            list.Add("ye", -11604);
            list.Add("yi", -11589);
            list.Add("yin", -11536);
            list.Add("ying", -11358);
            list.Add("yo", -11340);
            list.Add("yong", -11339);
            list.Add("you", -11324);
            list.Add("yu", -11303);
            list.Add("yuan", -11097);
            list.Add("yue", -11077);
            list.Add("yun", -11067);
            list.Add("za", -11055);
            list.Add("zai", -11052);
            list.Add("zan", -11045);
            list.Add("zang", -11041);
            list.Add("zao", -11038);
            list.Add("ze", -11024);
            list.Add("zei", -11020);
            list.Add("zen", -11019);
            list.Add("zeng", -11018);
            list.Add("zha", -11014);
            list.Add("zhai", -10838);
            list.Add("zhan", -10832);
            list.Add("zhang", -10815);
            list.Add("zhao", -10800);
            list.Add("zhe", -10790);
            list.Add("zhen", -10780);
            list.Add("zheng", -10764);
            list.Add("zhi", -10587);
            list.Add("zhong", -10544);
            list.Add("zhou", -10533);
            list.Add("zhu", -10519);
            list.Add("zhua", -10331);
            list.Add("zhuai", -10329);
            list.Add("zhuan", -10328);
            list.Add("zhuang", -10322);
            list.Add("zhui", -10315);
            list.Add("zhun", -10309);
            list.Add("zhuo", -10307);
            list.Add("zi", -10296);
            list.Add("zong", -10281);
            list.Add("zou", -10274);
            list.Add("zu", -10270);
            list.Add("zuan", -10262);
            list.Add("zui", -10260);
            list.Add("zun", -10256);
            // This is the largest value; every code from here up to the -10247 limit checked in
            // ExecConvertHzToPy resolves to "zuo".
            list.Add("zuo", -10254);
            return list;
        }

        /// <summary>
        /// Maps one character code to a text token. dicPY must be shaped like the table from
        /// ExecCreateDictionary, with values that Convert.ToInt32 accepts. With that table, codes
        /// from -20319 to -10247 become a capitalized syllable and all other codes become the
        /// character Strings.Chr returns. A null table, or one with no value at or below an
        /// in-range code, raises an exception that is logged, and the empty string is returned.
        /// </summary>
        public static string ExecConvertHzToPy(SortedList dicPY, int intCode)
        {
            string result = "";
            try
            {
                // Codes 1 to 159 come back as their own character without a table lookup, so
                // letters, digits and punctuation pass through unchanged. Zero falls through to
                // the final else branch.
                if ((intCode > 0) && (intCode < 160))
                {
                    result = Strings.Chr(intCode).ToString();
                    return result;
                }
                // The lower bound equals the smallest table value and the upper bound lies just
                // above the largest (-10254), so with the built-in table every code here has an
                // entry at or below it.
                if ((intCode >= -20319) && (intCode <= -10247))
                {
                    int found = -1;
                    // A linear scan over all entries keeps the index whose value is the largest
                    // one not above intCode. It cannot stop at the first match, because the list
                    // is ordered by key, not by value. Example: for -20300 the candidates are "a"
                    // (-20319), "ai" (-20317) and "an" (-20304), and "an" wins.
                    for (int index = 0; index < dicPY.Count; index++)
                    {
                        int start = Convert.ToInt32(dicPY.GetByIndex(index));
                        // found < 0 lets the first qualifying entry be taken. After that, an entry
                        // replaces it only if its value is strictly larger, so on equal values the
                        // earlier index is kept.
                        if (start <= intCode && (found < 0 || start > Convert.ToInt32(dicPY.GetByIndex(found))))
                        {
                            found = index;
                        }
                    }
                    // If no entry qualified, found is still -1 and GetKey throws; the catch below
                    // logs it and result stays empty.
                    result = dicPY.GetKey(found).ToString();
                    // Only the first letter is upper-cased, so "an" becomes "An" and "zhuang"
                    // becomes "Zhuang".
                    result = Strings.Left(result, 1).ToUpper() + Strings.Mid(result, 2);
                }
                else
                {
                    // Zero, codes of 160 or more, and negative codes outside the table range come
                    // back as the single character Strings.Chr makes of them. If Strings.Chr
                    // rejects the code, the catch logs it and the empty string is returned.
                    result = Strings.Chr(intCode).ToString();
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so the caller sees only the empty string,
                // never an exception.
                Common.ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }

        /// <summary>
        /// Converts a whole string, one token per character, joined by single spaces. Example:
        /// characters with codes 97 and -20300 give "a" and "An", built as "a An " and trimmed to
        /// "a An". A null source throws on Length inside the try and yields the empty string after
        /// logging; an empty source yields the empty string directly.
        /// </summary>
        public static string ExecConvertStrToPy(string strSource)
        {
            string result = "";
            try
            {
                // The table is rebuilt on every call and shared by all characters of this one
                // string.
                SortedList dicPY = ExecCreateDictionary();
                if (strSource.Length > 0)
                {
                    // The index runs from 1 to Length in Visual Basic style, so Substring takes i
                    // - 1 to stay zero-based.
                    for (int i = 1; i <= strSource.Length; i++)
                    {
                        // Strings.Asc supplies the code that ExecConvertHzToPy compares against
                        // the table's negative values. Every token gets a trailing space, even a
                        // token that is itself a space.
                        result = result + ExecConvertHzToPy(dicPY, Strings.Asc(strSource.Substring(i - 1, 1))) + " ";
                    }
                    // Strings.Trim drops the final trailing space. A space maps to itself, so it
                    // also removes spaces that space characters at either end of the source
                    // produced.
                    result = Strings.Trim(result);
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged, and the partial result built so far is returned.
                Common.ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }
    }
}
