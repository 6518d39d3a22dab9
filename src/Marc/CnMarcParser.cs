using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Microsoft.VisualBasic;

using CalvaZa.Common;

namespace CalvaZa.Marc
{
    /// <summary>
    /// One instance holds one record at a time, and each call's results stay in the fields until a
    /// later call overwrites them; the Bib_ lists are built as new objects on every
    /// sfExtrctBibInfos run. The lookup tables are built per instance by the constructor and can be
    /// swapped through their properties.
    /// </summary>
    public class CnMarcParser
    {
        #region 类型声明
        /// <summary>
        /// 字段重复标识来源
        /// </summary>
        protected const string CHAR_Marc_RepeatDef = "001\t0,005\t0,010\t1,010 a\t0,010 b\t0,010 d\t0,010 z\t1,011\t1,011 a\t0,011 b\t0,011 d\t1,011 y\t1,011 z\t1,013\t1,013 a\t0,013 b\t0,013 d\t0,013 z\t1,014\t1,014 2\t0,014 a\t0,014 z\t1,015\t1,015 a\t0,015 b\t0,015 d\t0,015 z\t1,016\t1,016 a\t0,016 b\t0,016 d\t0,016 z\t1,020\t1,020 a\t0,020 b\t0,020 z\t1,022\t1,022 a\t0,022 b\t0,022 z\t1,040\t1,040 a\t0,040 z\t1,071\t1,071 a\t0,071 b\t0,071 d\t1,071 z\t1,092\t1,092 a\t0,092 b\t0,092 c\t0,092 z\t1,094\t1,094 a\t0,094 b\t0,094 z\t1,096\t0,096 a\t1,096 b\t0,098\t1,098 a\t0,098 b\t0,098 c\t0,098 z\t1,100\t0,100 a\t0,101\t0,101 a\t1,101 b\t1,101 c\t1,101 d\t1,101 e\t1,101 f\t1,101 g\t0,101 h\t1,101 i\t1,101 j\t1,102\t0,102 a\t1,102 b\t1,105\t0,105 a\t0,106\t0,106 a\t0,110\t0,110 a\t0,115\t1,115 a\t0,115 b\t0,116\t1,116 a\t0,120\t0,120 a\t0,121\t1,121 a\t0,121 b\t0,122\t1,123\t1,123 a\t0,123 b\t1,123 c\t1,123 d\t0,123 e\t0,123 f\t0,123 g\t0,123 h\t1,123 I\t0,123 j\t0,123 k\t0,123 m\t0,123 n\t0,123 o\t0,124\t0,124 a\t0,124 b\t1,124 c\t1,124 d\t1,124 e\t1,124 f\t1,124 g\t1,125\t0,125 a\t0,125 b\t0,126\t0,126 a\t1,126 b\t0,127\t0,127 a\t1,128\t1,128 a\t1,128 b\t1,128 c\t1,130\t1,130 a\t1,131\t0,131 a\t1,131 b\t1,131 c\t1,131 d\t1,131 e\t1,131 f\t1,131 g\t1,131 h\t1,131 i\t1,131 j\t1,131 k\t1,131 l\t1,135\t1,135 a\t0,192\t1,192 a\t1,192 b\t1,192 c\t1,200\t0,200 5\t0,200 a\t1,200 A\t1,200 b\t1,200 c\t1,200 d\t1,200 e\t1,200 f\t1,200 g\t1,200 h\t1,200 i\t1,200 v\t0,200 z\t1,205\t1,205 a\t0,205 b\t1,205 d\t1,205 f\t1,205 g\t1,206\t1,207\t0,207 a\t1,207 b\t1,208\t0,208 a\t0,208 d\t1,210\t0,210 a\t1,210 b\t1,210 c\t1,210 d\t1,210 e\t1,210 f\t1,210 g\t1,210 h\t1,215\t1,215 a\t1,215 c\t0,215 d\t1,215 e\t1,225\t1,225 a\t0,225 A\t0,225 d\t1,225 e\t1,225 f\t1,225 h\t1,225 i\t1,225 v\t1,225 x\t1,225 z\t1,230\t1,230 a\t0,300\t1,300 a\t0,311\t1,311 a\t0,312\t1,312 a\t0,320\t1,320 a\t0,321\t0,321 a\t0,321 b\t0,321 x\t0,324\t0,324 a\t0,326\t1,326 a\t0,326 b\t0,327\t0,327 a\t1,328\t1,328 a\t0,330\t1,330 a\t0,333\t1,333 a\t0,336\t1,336 a\t0,337\t1,337 a\t0,345\t1,345 a\t1,345 b\t1,345 c\t1,345 d\t1,410\t1,410 1\t1,411\t1,411 1\t1,421\t1,421 1\t1,422\t1,422 1\t1,423\t1,423 1\t1,430\t1,430 1\t1,431\t1,431 1\t1,434\t1,434 1\t1,435\t1,435 1\t1,436\t1,436 1\t1,440\t1,440 1\t1,441\t1,441 1\t1,444\t1,444 1\t1,445\t1,445 1\t1,446\t1,446 1\t1,447\t1,447 1\t1,448\t1,448 1\t1,451\t1,451 1\t1,452\t1,452 1\t1,453\t1,453 1\t1,454\t1,454 1\t1,455\t0,455 1\t1,456\t1,456 1\t1,461\t1,461 1\t1,462\t1,462 1\t1,463\t1,463 1\t1,464\t1,464 1\t1,470\t1,470 1\t1,488\t1,488 1\t1,500\t1,500 2\t0,500 3\t0,500 a\t0,500 A\t0,500 b\t1,500 h\t1,500 i\t1,500 k\t0,500 l\t0,500 m\t0,500 n\t1,500 q\t0,500 r\t1,500 s\t1,500 u\t0,500 v\t0,500 w\t0,500 x\t1,500 y\t1,500 z\t1,510\t1,510 a\t0,510 e\t1,510 h\t1,510 i\t1,510 j\t0,510 n\t0,510 z\t0,517\t1,517 a\t0,517 A\t0,517 e\t1,530\t1,530 a\t0,530 A\t0,530 b\t0,530 j\t0,530 v\t0,545\t1,545 a\t0,545 A\t0,600\t1,600 2\t0,600 3\t0,600 a\t0,600 A\t0,600 b\t0,600 c\t1,600 d\t0,600 f\t0,600 g\t0,600 x\t1,600 y\t1,600 z\t1,601\t1,601 2\t0,601 3\t0,601 a\t0,601 A\t0,601 b\t1,601 B\t1,601 c\t1,601 d\t0,601 e\t0,601 f\t0,601 g\t0,601 h\t0,601 x\t1,601 y\t0,601 z\t1,606\t1,606 2\t0,606 3\t0,606 a\t0,606 A\t0,606 x\t1,606 y\t0,606 z\t1,609\t0,610\t1,610 a\t1,610 A\t1,675\t1,675 a\t0,675 v\t0,675 z\t0,676\t1,676 a\t0,676 v\t0,676 z\t0,680\t1,680 a\t0,680 b\t0,686\t1,686 2\t0,686 a\t1,686 b\t0,686 c\t0,690\t1,690 a\t0,690 v\t0,701\t1,701 3\t0,701 4\t1,701 a\t0,701 A\t0,701 b\t0,701 c\t1,701 d\t0,701 f\t0,701 g\t0,701 p\t0,702\t1,702 3\t0,702 4\t1,702 5\t0,702 a\t0,702 A\t0,702 b\t0,702 c\t1,702 d\t0,702 f\t0,702 g\t0,702 p\t0,711\t1,711 3\t0,711 4\t1,711 a\t0,711 A\t0,711 b\t1,711 B\t1,711 c\t1,711 d\t1,711 e\t0,711 f\t0,711 g\t0,711 h\t1,711 p\t0,712\t1,712 3\t0,712 4\t1,712 5\t0,712 a\t0,712 A\t0,712 b\t1,712 B\t1,712 c\t1,712 d\t1,712 e\t0,712 f\t0,712 g\t0,712 h\t1,712 p\t0,801\t1,801 2\t0,801 a\t0,801 b\t0,801 c\t0,801 g\t1,802\t0,802 a\t0,856\t1,856 a\t1,856 b\t1,856 c\t1,856 d\t1,856 e\t0,856 f\t1,856 g\t1,856 h\t0,856 i\t1,856 j\t0,856 k\t0,856 l\t0,856 m\t1,856 n\t0,856 o\t0,856 p\t0,856 q\t0,856 r\t0,856 s\t1,856 t\t1,856 u\t0,856 v\t1,856 w\t1,856 x\t1,856 y\t0,856 z\t1,905\t1,905 a\t0,905 d\t1,905 e\t1,905 f\t1,905 v\t1,905 y\t1,905 z\t0,996\t0,996 a\t0,999 a\t0";

        /// <summary>
        /// 字段必然标识来源
        /// </summary>
        protected const string CHAR_Marc_NecessDef = "001\t1,005\t1,010\t0,010 a\t0,010 b\t0,010 d\t0,010 z\t0,011\t0,011 a\t0,011 b\t0,011 d\t0,011 y\t0,011 z\t0,013\t0,013 a\t0,013 b\t0,013 d\t0,013 z\t0,014\t0,014 2\t0,014 a\t0,014 z\t0,015\t0,015 a\t0,015 b\t0,015 d\t0,015 z\t0,016\t0,016 a\t0,016 b\t0,016 d\t0,016 z\t0,020\t0,020 a\t0,020 b\t0,020 z\t0,022\t0,022 a\t0,022 b\t0,022 z\t0,040\t0,040 a\t1,040 z\t0,071\t0,071 a\t0,071 b\t0,071 d\t0,071 z\t0,092\t0,092 a\t0,092 b\t0,092 c\t0,092 z\t0,094\t0,094 a\t1,094 b\t0,094 z\t0,096\t1,096 a\t0,096 b\t0,098\t0,098 a\t0,098 b\t0,098 c\t0,098 z\t0,100\t1,100 a\t1,101\t1,101 a\t1,101 b\t0,101 c\t0,101 d\t0,101 e\t0,101 f\t0,101 g\t0,101 h\t0,101 i\t0,101 j\t0,102\t0,102 a\t1,102 b\t0,105\t0,105 a\t1,106\t0,106 a\t1,110\t0,110 a\t1,115\t0,115 a\t0,115 b\t0,116\t0,116 a\t1,120\t0,120 a\t1,121\t0,121 a\t0,121 b\t0,122\t0,123\t0,123 a\t1,123 b\t0,123 c\t0,123 d\t0,123 e\t0,123 f\t0,123 g\t0,123 h\t0,123 I\t0,123 j\t0,123 k\t0,123 m\t0,123 n\t0,123 o\t0,124\t0,124 a\t0,124 b\t0,124 c\t0,124 d\t0,124 e\t0,124 f\t0,124 g\t0,125\t0,125 a\t0,125 b\t0,126\t0,126 a\t0,126 b\t0,127\t0,127 a\t1,128\t0,128 a\t1,128 b\t0,128 c\t0,130\t0,130 a\t1,131\t0,131 a\t0,131 b\t0,131 c\t0,131 d\t0,131 e\t0,131 f\t0,131 g\t0,131 h\t0,131 i\t0,131 j\t0,131 k\t0,131 l\t0,135\t0,135 a\t1,192\t0,192 a\t1,192 b\t0,192 c\t0,200\t1,200 5\t0,200 a\t1,200 A\t0,200 b\t0,200 c\t0,200 d\t0,200 e\t0,200 f\t0,200 g\t0,200 h\t0,200 i\t0,200 v\t0,200 z\t0,205\t0,205 a\t1,205 b\t0,205 d\t0,205 f\t0,205 g\t0,206\t0,207\t0,207 a\t1,207 b\t0,208\t0,208 a\t1,208 d\t0,210\t0,210 a\t0,210 b\t0,210 c\t0,210 d\t0,210 e\t0,210 f\t0,210 g\t0,210 h\t0,215\t0,215 a\t1,215 c\t0,215 d\t0,215 e\t0,225\t0,225 a\t1,225 A\t0,225 d\t0,225 e\t0,225 f\t0,225 h\t0,225 i\t0,225 v\t0,225 x\t0,225 z\t0,230\t0,230 a\t1,300\t0,300 a\t1,311\t0,311 a\t1,312\t0,312 a\t1,320\t0,320 a\t1,321\t0,321 a\t1,321 b\t0,321 x\t0,324\t0,324 a\t0,326\t0,326 a\t1,326 b\t0,327\t0,327 a\t1,328\t0,328 a\t1,330\t0,330 a\t1,333\t0,333 a\t1,336\t0,336 a\t1,337\t0,337 a\t1,345\t0,345 a\t1,345 b\t0,345 c\t0,345 d\t0,410\t0,410 1\t1,411\t0,411 1\t1,421\t0,421 1\t1,422\t0,422 1\t1,423\t0,423 1\t1,430\t0,430 1\t1,431\t0,431 1\t1,434\t0,434 1\t1,435\t0,435 1\t1,436\t0,436 1\t1,440\t0,440 1\t1,441\t0,441 1\t1,444\t0,444 1\t1,445\t0,445 1\t1,446\t0,446 1\t1,447\t0,447 1\t1,448\t0,448 1\t1,451\t0,451 1\t1,452\t0,452 1\t1,453\t0,453 1\t1,454\t0,454 1\t1,455\t0,455 1\t1,456\t0,456 1\t1,461\t0,461 1\t1,462\t0,462 1\t1,463\t0,463 1\t1,464\t0,464 1\t1,470\t0,470 1\t1,488\t0,488 1\t1,500\t0,500 2\t0,500 3\t0,500 a\t1,500 A\t0,500 b\t0,500 h\t0,500 i\t0,500 k\t0,500 l\t0,500 m\t0,500 n\t0,500 q\t0,500 r\t0,500 s\t0,500 u\t0,500 v\t0,500 w\t0,500 x\t0,500 y\t0,500 z\t0,510\t0,510 a\t1,510 e\t0,510 h\t0,510 i\t0,510 j\t0,510 n\t0,510 z\t0,517\t0,517 a\t1,517 A\t0,517 e\t0,530\t0,530 a\t1,530 A\t0,530 b\t0,530 j\t0,530 v\t0,545\t0,545 a\t1,545 A\t0,600\t0,600 2\t0,600 3\t0,600 a\t1,600 A\t0,600 b\t0,600 c\t0,600 d\t0,600 f\t0,600 g\t0,600 x\t0,600 y\t0,600 z\t0,601\t0,601 2\t0,601 3\t0,601 a\t1,601 A\t0,601 b\t0,601 B\t0,601 c\t0,601 d\t0,601 e\t0,601 f\t0,601 g\t0,601 h\t0,601 x\t0,601 y\t0,601 z\t0,606\t0,606 2\t0,606 3\t0,606 a\t1,606 A\t0,606 x\t0,606 y\t0,606 z\t0,609\t0,610\t0,610 a\t1,610 A\t0,675\t0,675 a\t1,675 v\t0,675 z\t0,676\t0,676 a\t1,676 v\t0,676 z\t0,680\t0,680 a\t1,680 b\t0,686\t0,686 2\t1,686 a\t1,686 b\t0,686 c\t0,690\t0,690 a\t1,690 v\t0,701\t0,701 3\t0,701 4\t0,701 a\t1,701 A\t0,701 b\t0,701 c\t0,701 d\t0,701 f\t0,701 g\t0,701 p\t0,702\t0,702 3\t0,702 4\t0,702 5\t0,702 a\t1,702 A\t0,702 b\t0,702 c\t0,702 d\t0,702 f\t0,702 g\t0,702 p\t0,711\t0,711 3\t0,711 4\t0,711 a\t1,711 A\t0,711 b\t0,711 B\t0,711 c\t0,711 d\t0,711 e\t0,711 f\t0,711 g\t0,711 h\t0,711 p\t0,712\t0,712 3\t0,712 4\t0,712 5\t0,712 a\t1,712 A\t0,712 b\t0,712 B\t0,712 c\t0,712 d\t0,712 e\t0,712 f\t0,712 g\t0,712 h\t0,712 p\t0,801\t1,801 2\t0,801 a\t0,801 b\t1,801 c\t0,801 g\t0,802\t0,802 a\t1,856\t0,856 a\t0,856 b\t0,856 c\t0,856 d\t0,856 e\t0,856 f\t0,856 g\t0,856 h\t0,856 i\t0,856 j\t0,856 k\t0,856 l\t0,856 m\t0,856 n\t0,856 o\t0,856 p\t0,856 q\t0,856 r\t0,856 s\t0,856 t\t0,856 u\t0,856 v\t0,856 w\t0,856 x\t0,856 y\t0,856 z\t0,905\t1,905 a\t1,905 d\t1,905 e\t1,905 f\t1,905 v\t1,905 y\t1,905 z\t1,996\t1,996 a\t1,999 a\t0";

        /// <summary>
        /// 字段题名来源
        /// </summary>
        protected const string CHAR_Marc_TitleDef = "001\t记录控制号#005\t记录版本标识#010\t国际标准书号#010 a\tISBN#010 b\t装订方式#010 d\t获得方式/定价#010 z\t错误的ISBN#011\t国际标准连续出版物号#011 a\tISSN#011 b\t限定信息#011 d\t获得方式/定价#011 y\t注销的ISSN#011 z\t错误的ISSN#013\t国际标准音乐出版物号#013 a\tISMN#013 b\t限定信息#013 d\t获得方式/定价#013 z\t错误的ISMN#014\t论文标识号#014 2\t标识系统代码#014 a\t论文标识号#014 z\t错误的论文标识号#015\t国际标准技术报告号#015 a\tISRN#015 b\t限定信息#015 d\t获得方式/定价#015 z\t注销/无效/错误的ISRN#016\t国际标准录音号#016 a\tISRC#016 b\t限定信息#016 d\t获得方式/定价#016 z\t错误的ISRC#020\t国家书目号#020 a\t国家代码#020 b\t国家书目号#020 z\t错误的国家书目号#022\t政府出版物号#022 a\t国家代码#022 b\t政府出版物号#022 z\t错误的政府出版物号#040\t缩称代码（CODEN）#040 a\tCODEN#040 z\t错误的CODEN#071\t录音/音乐资料出版者编号#071 a\t统一书刊号#071 b\t编号来源#071 d\t价格#071 z\t错误的统一书刊号#092\t统一书刊号#092 a\t国家代码#092 b\t国内订购号#092 c\t国外订购号#092 z\t错误的订购号#094\t标准号#094 a\t国家代码#094 b\t标准号#094 z\t错误的标准号#096\t联合目录系统控制号#096 a\t联合目录系统控制号#096 b\t记录修改标识#098\t书商刊号#098 a\t原版期刊刊号#098 b\t影印期刊刊号#098 c\t书商代码#098 z\t注销/无效/错误的期刊刊号#100\t一般处理数据#100 a\t一般处理数据#101\t文献语种#101 a\t正文、声道等语种#101 b\t中间语种#101 c\t原著语种#101 d\t提要或文摘语种#101 e\t目次页语种#101 f\t题名页语种#101 g\t正题名语种#101 h\t歌词等的语种#101 i\t附件语种#101 j\t字幕语种#102\t出版/制作国别#102 a\t出版/制作国代码#102 b\t出版/制作地区代码#105\t编码数据字段：专著性文字资料#105 a\t专著编码数据#106\t编码数据字段：文字资料-形态特征#106 a\t文字资料代码-载体标识#110\t编码数据字段：连续出版物#110 a\t连续出版物编码数据#115\t编码数据字段:投影、录像与电影#115 a\t一般编码数据#115 b\t电影档案编码数据#116\t编码数据字段：图形资料#116 a\t图形资料编码数据#120\t编码数据字段:测绘制图资料—一般特征#120 a\t测绘制图资料编码数据#121\t编码数据字段:测绘制图资料—形态特征#121 a\t测绘制图资料编码数据—一般形态特征#121 b\t航空摄影和遥感编码数据—形态特征#122\t编码数据字段：文献内容涵盖时段#123\t编码数据字段:测绘制图资料—比例尺与坐标#123 a\t比例尺类型#123 b\t恒比直线水平比例尺#123 c\t恒比直线垂直比例尺#123 d\t坐标—最西经度#123 e\t坐标—最东经度#123 f\t坐标—最北纬度#123 g\t坐标—最南纬度#123 h\t角比例尺#123 I\t赤纬—北极限#123 j\t赤纬—南极限#123 k\t赤经—东极限#123 m\t赤经—西极限#123 n\t二分点#123 o\t纪元#124\t编码数据字段:测绘制图资料—特殊资料标识#124 a\t图像特征#124 b\t资料形式#124 c\t摄影或非摄影图像的表现方法#124 d\t摄影或遥感图像的平台位置#124 e\t遥感卫星类别#124 f\t遥感卫星名称#124 g\t遥感图像的摄制方法#125\t编码数据字段:录音资料与印刷型乐谱#125 a\t印刷型乐谱的形式#125 b\t非音乐性录音资料类型#126\t编码数据字段:录音资料—形态特征#126 a\t录音资料编码数据（一般）#126 b\t录音资料编码数据（详细）#127\t编码数据字段:录音资料与印刷型乐谱的持续播放时间#127 a\t持续播放时间#128\t编码数据字段:音乐演奏与乐谱#128 a\t乐曲形式#128 b\t合奏、合唱的乐器或声部#128 c\t独奏、独唱的乐器或声部#130\t编码数据字段:缩微资料—形态特征#130 a\t缩微资料编码数据—形态特征#131\t编码数据字段：测绘制图资料—大地测量、坐标格网与垂#131 a\t椭球体#131 b\t水平基准数据#131 c\t坐标格网与参照体系#131 d\t覆盖面与参照体系#131 e\t次要坐标格网与参照体系#131 f\t垂直基准数据#131 g\t高度测量单位#131 h\t等高距#131 i\t辅助等高距#131 j\t深度测量单位#131 k\t等深距#131 l\t辅助等深距#135\t编码数据字段：电子资源#135 a\t电子资源编码数据#192\t编码数据字段：民族音乐#192 a\t民族乐曲形式#192 b\t合奏、合唱的民族乐器或声部#192 c\t独奏、独唱的民族乐器或声部#200\t题名与责任说明#200 5\t本字段适用机构#200 a\t正题名#200 A\t正题名汉语拼音#200 b\t一般资料标识#200 c\t另一著者的正题名#200 d\t并列正题名#200 e\t其它题名信息#200 f\t第一责任说明#200 g\t其余责任说明#200 h\t分辑号#200 i\t分辑名#200 v\t卷标识#200 z\t并列正题名语种#205\t版本说明#205 a\t版本说明#205 b\t附加版本说明#205 d\t并列版本说明#205 f\t与版本相关的责任说明#205 g\t次要责任说明#206\t资料特殊细节项：测绘制图资料—数学数据#207\t资料特殊细节项：连续出版物编号#207 a\t编号#207 b\t编号信息来源#208\t资料特殊细节项：乐谱特别说明#208 a\t乐谱特别说明#208 d\t并列乐谱特别说明#210\t出版发行项#210 a\t出版、发行地#210 b\t出版、发行者地址#210 c\t出版、发行者名称#210 d\t出版、发行日期#210 e\t制作地#210 f\t制作者地址#210 g\t制作者名称#210 h\t制作日期#215\t载体形态项#215 a\t特定资料标识和文献的数量#215 c\t其它形态细节#215 d\t尺寸#215 e\t附件#225\t丛编项#225 a\t丛编题名#225 A\t丛编正题名汉语拼音#225 d\t并列丛编题名#225 e\t其它题名信息#225 f\t丛编责任说明#225 h\t附属丛编号#225 i\t附属丛编题名#225 v\t卷册标识#225 x\t丛编的ISSN#225 z\t并列丛编题名语种#230\t资料特殊细节项：电子资源特征#230 a\t文件标识和范围#300\t一般性附注#300 a\t附注内容#311\t连接字段附注#311 a\t附注内容#312\t相关题名附注#312 a\t附注内容#320\t内部书目/索引附注#320 a\t附注内容#321\t索引、摘要范围#321 a\t外部索引、摘要和参考附注#321 b\t涵盖时段#321 x\tISSN#324\t影印本附注#324 a\t附注内容#326\t出版频率附注（连续出版物）#326 a\t出版频率#326 b\t日期跨度#327\t不完整的内容附注#327 a\t附注内容#328\t学位论文附注#328 a\t附注内容#330\t提要或文摘附注#330 a\t附注内容#333\t用户/使用对象附注#333 a\t附注内容#336\t电子资源类型附注#336 a\t附注内容#337\t系统要求细节附注（电子资源）#337 a\t附注内容#345\t采访信息附注#345 a\t采访源/订购地址#345 b\t存货号#345 c\t载体#345 d\t获得方式#410\t丛编#410 1\t连接数据#411\t附属丛编#411 1\t连接数据#421\t补编、增刊#421 1\t连接数据#422\t正编、正刊#422 1\t连接数据#423\t合订、合刊#423 1\t连接数据#430\t继承#430 1\t连接数据#431\t部分继承#431 1\t连接数据#434\t吸收#434 1\t连接数据#435\t部分吸收#435 1\t连接数据#436\t由…,…和…合并而成#436 1\t连接数据#440\t由…继承#440 1\t连接数据#441\t由…部分继承#441 1\t连接数据#444\t并入#444 1\t连接数据#445\t部分并入#445 1\t连接数据#446\t分成…,…和…#446 1\t连接数据#447\t与…,…合并而成…#447 1\t连接数据#448\t改回#448 1\t连接数据#451\t同一载体的其它版本#451 1\t连接数据#452\t不同载体的其它版本#452 1\t连接数据#453\t译为#453 1\t连接数据#454\t译自#454 1\t连接数据#455\t复制自#455 1\t连接数据#456\t复制为#456 1\t连接数据#461\t总集#461 1\t连接数据#462\t分集#462 1\t连接数据#463\t单册#463 1\t连接数据#464\t单册分析#464 1\t连接数据#470\t被评论作品#470 1\t连接数据#488\t其它相关作品#488 1\t连接数据#500\t统一题名#500 2\t主题标引体系#500 3\t规范记录号#500 a\t统一题名#500 A\t统一题名汉语拼音#500 b\t一般资料标识#500 h\t分辑号#500 i\t分辑名#500 k\t出版日期#500 l\t形式副标目#500 m\t作品语种#500 n\t其它信息#500 q\t版本#500 r\t演奏的乐器（音乐用）#500 s\t作品编号（音乐用）#500 u\t调式（音乐用）#500 v\t卷标识#500 w\t乐曲改编说明#500 x\t学科主题复分#500 y\t地理复分#500 z\t年代复分#510\t并列正题名#510 a\t并列题名#510 e\t并列题名信息#510 h\t分辑号#510 i\t分辑名#510 j\t与题名有关的卷号或日期#510 n\t其它信息#510 z\t并列题名语种#517\t其它题名#517 a\t其它题名#517 A\t其它题名汉语拼音#517 e\t其它题名信息#530\t识别题名（连续出版物）#530 a\t识别题名#530 A\t识别题名汉语拼音#530 b\t限定信息#530 j\t与识别题名相关的卷号或日期#530 v\t卷标识#545\t章节题名#545 a\t章节题名#545 A\t章节题名汉语拼音#600\t个人名称主题#600 2\t主题标引体系#600 3\t规范记录号#600 a\t款目要素#600 A\t款目要素汉语拼音#600 b\t名称的其余部分#600 c\t名称附加成分#600 d\t世次（罗马数字）#600 f\t年代（包括朝代）#600 g\t外国人姓名原文#600 x\t学科主题复分#600 y\t地理复分#600 z\t年代复分#601\t团体名称主题#601 2\t主题标引体系#601 3\t规范记录号#601 a\t款目要素#601 A\t款目要素汉语拼音#601 b\t次级部分#601 B\t次级部分的汉语拼音#601 c\t名称附加或限定信息#601 d\t会议届次#601 e\t会议地点#601 f\t会议日期#601 g\t倒置部分#601 h\t名称的其余部分#601 x\t学科主题复分#601 y\t地理复分#601 z\t年代复分#606\t学科名称主题#606 2\t主题标引体系#606 3\t规范记录号#606 a\t款目要素#606 A\t款目要素汉语拼音#606 x\t学科主题复分#606 y\t地理复分#606 z\t年代复分#609\t联合目录预留的主题字段#610\t非控主题词#610 a\t非控主题词#610 A\t非控主题词汉语拼音#675\t国际十进分类法分类号（UDC）#675 a\t分类号#675 v\t版次#675 z\t版次语种#676\t杜威十进分类法分类号（DDC）#676 a\t分类号#676 v\t版次#676 z\t版次语种#680\t美国国会图书馆分类法分类号#680 a\t分类号#680 b\t书次号#686\t其它分类法分类号#686 2\t分类体系#686 a\t分类号#686 b\t书次号#686 c\t分类复分#690\t中国图书馆分类法分类号#690 a\t分类号#690 v\t版次#701\t个人名称—等同知识责任#701 3\t规范记录号#701 4\t关系词代码#701 a\t款目要素#701 A\t款目要素汉语拼音#701 b\t名称的其余部分#701 c\t名称附加成分#701 d\t世次（罗马数字）#701 f\t年代（包括朝代）#701 g\t外国人姓名原文#701 p\t任职机构/地址#702\t个人名称—次要知识责任#702 3\t规范记录号#702 4\t关系词代码#702 5\t本字段适用机构#702 a\t款目要素#702 A\t款目要素汉语拼音#702 b\t名称的其余部分#702 c\t名称附加成分#702 d\t世次（罗马数字）#702 f\t年代（包括朝代）#702 g\t外国人姓名原文#702 p\t任职机构/地址#711\t团体名称—等同知识责任#711 3\t规范记录号#711 4\t关系词代码#711 a\t款目要素#711 A\t款目要素汉语拼音#711 b\t次级部分#711 B\t次级部分的汉语拼音#711 c\t名称附加或限定信息#711 d\t会议届次#711 e\t会议地点#711 f\t会议日期#711 g\t倒置部分#711 h\t名称的其余部分#711 p\t机构/地址#712\t团体名称—次要知识责任#712 3\t规范记录号#712 4\t关系词代码#712 5\t本字段适用机构#712 a\t款目要素#712 A\t款目要素汉语拼音#712 b\t次级部分#712 B\t次级部分的汉语拼音#712 c\t名称附加或限定信息#712 d\t会议届次#712 e\t会议地点#712 f\t会议日期#712 g\t倒置部分#712 h\t名称的其余部分#712 p\t机构/地址#801\t记录来源#801 2\t机读记录采用的格式名称#801 a\t国家代码#801 b\t机构代码#801 c\t处理日期#801 g\t编目条例代码#802\tISDS中心#802 a\tISDS中心代码#856\t电子资源定位与检索#856 a\t主机名称#856 b\t检索号码#856 c\t文件压缩信息#856 d\t路径#856 e\t最近一次查询与检索的日期和时间#856 f\t电子文件名称#856 g\t统一资源名称#856 h\t请求处理者#856 i\t指令#856 j\t每秒传输的二进制位（BPS）#856 k\t口令#856 l\t登录#856 m\t协助检索的联系信息#856 n\t子字段$a指定的主机地址#856 o\t操作系统#856 p\t端口#856 q\t电子格式类型#856 r\t设置#856 s\t文件大小#856 t\t终端仿真#856 u\t统一资源定位地址#856 v\t可检索时间#856 w\t记录控制号#856 x\t非公共附注#856 y\t检索方法#856 z\t公共附注#905\t馆藏信息#905 a\t馆藏机构代码#905 d\t分类号#905 e\t书次/种次号#905 f\t复本数#905 v\t入藏卷期#905 y\t年代范围#905 z\t馆际互借方式#996\t书目记录所属成员馆代码#996 a\t书目记录所属成员馆代码#999 a\t编目人员";

        /// <summary>
        /// Marc子字段标识符
        /// </summary>
        protected const string CHAR_MARCSUBFIELD = "\x1F";
        /// <summary>
        /// Marc字段中的空格
        /// </summary>
        protected const string CHAR_MARCSPACE = " ";
        /// <summary>
        /// Marc字段结束符
        /// </summary>
        protected const string CHAR_MARCFIELDSPLIT = "\x1E";
        /// <summary>
        /// 记录结束符
        /// </summary>
        protected const string CHAR_MARCRECORDSEPARATOR = "\x1E\x1D";
        /// <summary>
        /// 数据库中存储的多个字段值之间的分隔符
        /// </summary>
        protected const string CHAR_MARC_SEPARATOR = " ($) ";
        /// <summary>
        /// 目录对象中所有字段元素的分隔符
        /// </summary>
        protected const string CHAR_DC_SUBELEMENT_SEPARATOR = "\x1E\x1D\r\n";
        /// <summary>
        /// 目录对象中字段之间的分隔符
        /// </summary>
        protected const string CHAR_DC_FIELD_SEPARATOR = " # ";
        /// <summary>
        /// 目录对象中子字段之间的分隔符
        /// </summary>
        protected const string CHAR_DC_SUBFIELD_SEPARATOR = " / ";
        /// <summary>
        /// Xml数据的文件头
        /// </summary>
        protected const string STRING_XML_HEADER = "<?xml version='1.0' encoding='gb2312'?> ";
        /// <summary>
        /// Xml数据的起始标志
        /// </summary>
        protected const string STRING_MARC_HEADER = "<marc>";
        /// <summary>
        /// Xml数据的结束标志
        /// </summary>
        protected const string STRING_MARC_TAIL = "</marc>";
        /// <summary>
        /// lt
        /// </summary>
        protected const string STRING_XML_LT = "&lt;";
        /// <summary>
        /// gt
        /// </summary>
        protected const string STRING_XML_GT = "&gt;";
        /// <summary>
        /// amp
        /// </summary>
        protected const string STRING_XML_AMP = "&amp;";
        /// <summary>
        /// apos
        /// </summary>
        protected const string STRING_XML_APOS = "&apos;";
        /// <summary>
        /// quot
        /// </summary>
        protected const string STRING_XML_QUOT = "&quot;";
        /// <summary>
        /// 转换错误
        /// </summary>
        protected const string ERROR_FAILTO_MARCSTRING_XMLSTREAM = "将包含机读目录数据的字符串转换为符合Xml规范的数据流失败";
        #endregion

        #region 类型变量声明
        /// <summary>
        /// Stored and returned through RecID only; no conversion reads or writes it, and the
        /// constructor leaves it null.
        /// </summary>
        private string l_RecID;
        /// <summary>
        /// MARC record text: the input of sfDataInMarc2Xml, sfExtrctBibInfos and
        /// sfCheckReduplicate, and the output of sfDataInXml2Marc and sfOptimizeMarcByRefrence,
        /// which store an empty string when their final conversion fails.
        /// </summary>
        private string l_DataInMarc;
        /// <summary>
        /// XML form read by sfGetComplexFieldValueFromDataInXml through the DataInXml property;
        /// methods here assign the field directly and skip the setter's quote rewrite, which is not
        /// needed because sfPriDataInMarc2Xml already writes single-quoted attributes.
        /// </summary>
        private string l_DataInXml;
        /// <summary>
        /// The five scalar Bib_ values come from sfExtrctBibInfos (010$a, 011$a, 040$a, 200$a,
        /// 210$c) with empty separators, so repeated values are run together, e.g. two 010$a values
        /// "A" and "B" give "AB".
        /// </summary>
        private string l_Bib_Title;	//题名
        private string l_Bib_Coden;	// CODEN
        private string l_Bib_Isbn;//国际标准书号
        private string l_Bib_Issn;//国际标准刊号
        private string l_Bib_Publish;//出版社
        /// <summary>
        /// Filled by sfExtrctBibInfos with one entry per code in scInfo_CodeList, keyed by the code
        /// as given (e.g. "905$d"), including codes whose value is empty; its values are never
        /// tidied.
        /// </summary>
        private SortedList l_Bib_ScInfo;
        /// <summary>
        /// This list and the three below are null until sfExtrctBibInfos runs; each key is a
        /// three-digit tag and is added only when its extracted value is not empty, so a missing
        /// key means no data rather than an error.
        /// </summary>
        private SortedList l_Bib_Class;		// 内容主题的分类 
        private SortedList l_Bib_Subject;       //主题
        private SortedList l_Bib_Title_Extend;	//其它题名
        private SortedList l_Bib_Contributor;	//责任者
        /// <summary>
        /// Last failure message from the conversion and comparison methods; only the constructor
        /// clears it, so a later successful call leaves an earlier message in place, and
        /// sfExtrctBibInfos's own failures go to ErrorProcessor's log instead.
        /// </summary>
        private string l_ErrorInfo;

        /// <summary>
        /// Parsed from CHAR_Marc_RepeatDef; sfOptimizeMarcInXml looks up bare tags such as "200",
        /// and true keeps repeated occurrences as separate fields while false or a missing tag
        /// merges them into one. Keys with a code part, such as "200 a", never match those lookups.
        /// </summary>
        private Dictionary<string, bool> l_MarcRepeatDef;
        /// <summary>
        /// Parsed from CHAR_Marc_NecessDef into the same "tag[ code]" to flag form as the repeat
        /// table and exposed through MarcNecessDef.
        /// </summary>
        private Dictionary<string, bool> l_MarcNecessDef;
        /// <summary>
        /// Labels parsed from CHAR_Marc_TitleDef, keyed as "200$a", the same tag$codes notation
        /// passed to sfGetComplexFieldValueFromDataInXml; a whole-field key is the bare tag.
        /// </summary>
        private Dictionary<string, string> l_MarcTitleDef;

        #endregion
        /// <summary>
        /// 字段重复标识来源
        /// </summary>
        public Dictionary<string, bool> MarcRepeatDef
        {
            get
            {
                return l_MarcRepeatDef;
            }
            set
            {
                // Replacing the table changes how later sfOptimizeMarcInXml calls merge repeated
                // tags; a null table makes that call throw on the first repeated tag, log the
                // error and return its document unmerged.
                l_MarcRepeatDef = value;
            }
        }

        /// <summary>
        /// 字段必然标识来源
        /// </summary>
        public Dictionary<string, bool> MarcNecessDef
        {
            get
            {
                return l_MarcNecessDef;
            }
            set
            {
                l_MarcNecessDef = value;
            }
        }

        /// <summary>
        /// 字段题名来源
        /// </summary>
        public Dictionary<string, string> MarcTitleDef
        {
            get
            {
                return l_MarcTitleDef;
            }
            set
            {
                l_MarcTitleDef = value;
            }
        }

        public string RecID
        {
            get
            {
                return l_RecID;
            }
            set
            {
                l_RecID = value;
            }
        }

        /// <summary>
        /// 文献包含的科学数据的属性
        /// </summary>
        public SortedList Bib_ScInfo
        {
            get
            {
                return l_Bib_ScInfo;
            }
            set
            {
                l_Bib_ScInfo = value;
            }
        }

        /// <summary>
        /// 内容主题分类
        /// </summary>
        public SortedList Bib_Class
        {
            get
            {
                return l_Bib_Class;
            }
            set
            {
                l_Bib_Class = value;
            }
        }

        /// <summary>
        /// CODEN
        /// </summary>
        public string Bib_Coden
        {
            get
            {
                return l_Bib_Coden;
            }
            set
            {
                l_Bib_Coden = value;
            }
        }

        /// <summary>
        /// 国际标准书号
        /// </summary>
        public string Bib_Isbn
        {
            get
            {
                return l_Bib_Isbn;
            }
            set
            {
                l_Bib_Isbn = value;
            }
        }

        /// <summary>
        /// 国际标准刊号
        /// </summary>
        public string Bib_Issn
        {
            get
            {
                return l_Bib_Issn;
            }
            set
            {
                l_Bib_Issn = value;
            }
        }

        /// <summary>
        /// 出版社
        /// </summary>
        public string Bib_Publish
        {
            get
            {
                return l_Bib_Publish;
            }
            set
            {
                l_Bib_Publish = value;
            }
        }

        /// <summary>
        /// 主题
        /// </summary>
        public SortedList Bib_Subject
        {
            get
            {
                return l_Bib_Subject;
            }
            set
            {
                l_Bib_Subject = value;
            }
        }

        public string Bib_Title
        {
            get
            {
                return l_Bib_Title;
            }
            set
            {
                l_Bib_Title = value;
            }
        }

        /// <summary>
        /// Keys are tags from 200 to 541 as listed in sfExtrctBibInfos; each value joins all
        /// matching subfields of all occurrences with the caller's separators, or with
        /// value_Connector after tidying.
        /// </summary>
        public SortedList Bib_Title_Extend
        {
            get
            {
                return l_Bib_Title_Extend;
            }
            set
            {
                l_Bib_Title_Extend = value;
            }
        }

        public SortedList Bib_Contributor
        {
            get
            {
                return l_Bib_Contributor;
            }
            set
            {
                l_Bib_Contributor = value;
            }
        }

        /// <summary>
        /// Setting the text converts nothing; sfDataInMarc2Xml, sfExtrctBibInfos or
        /// sfCheckReduplicate read it later.
        /// </summary>
        public string DataInMarc
        {
            get
            {
                return l_DataInMarc;
            }
            set
            {
                l_DataInMarc = value;
            }
        }

        /// <summary>
        /// Read by sfGetComplexFieldValueFromDataInXml, whose patterns expect single-quoted
        /// attributes and one field per line.
        /// </summary>
        public string DataInXml
        {
            get
            {
                return l_DataInXml;
            }
            set
            {
                // Every double quote with a '<' before it and a '>' after it on the same line
                // becomes an apostrophe, so <data-field tag="200"> turns into <data-field
                // tag='200'> and matches the tag='…' patterns; a quote inside text on such a line
                // changes too. A null value makes Regex.Replace throw.
                l_DataInXml = Regex.Replace(value, @"(?<=\<.*?)\x22(?=.*?>)", @"'");
            }
        }

        /// <summary>
        /// 错误消息
        /// </summary>
        public string ErrorInfo
        {
            get
            {
                return l_ErrorInfo;
            }
            set
            {
                l_ErrorInfo = value;
            }
        }



        /// <summary>
        /// The lookup tables are built first so the optimizer has its repeat table; strings start
        /// empty so a conversion or query made before any data is loaded sees "" rather than null,
        /// while the SortedList members stay null until sfExtrctBibInfos creates them.
        /// </summary>
        public CnMarcParser()
        {
            sfInitMarcDictionary();
            l_ErrorInfo = "";
            l_DataInMarc = "";
            l_DataInXml = "";
            l_Bib_Title = "";
            l_Bib_Coden = "";
            l_Bib_Isbn = "";
            l_Bib_Issn = "";
            l_Bib_Publish = "";
            l_Bib_Class = null;
            l_Bib_Subject = null;
            l_Bib_Title_Extend = null;
            l_Bib_Contributor = null;
            l_Bib_ScInfo = null;


        }


        /// <summary>
        /// 将存储在l_DataInMarc内部变量中的机读目录字符串转换为xml数据流
        /// </summary>
        public void sfDataInMarc2Xml()
        {
            // On failure the helper returns "" and sets ErrorInfo, so DataInXml becomes empty
            // rather than keeping the previous XML.
            l_DataInXml = sfPriDataInMarc2Xml(l_DataInMarc);
        }

        /// <summary>
        /// 将存储在l_DataInXml中的xml数据转换为机读目录数据
        /// </summary>
        public void sfDataInXml2Marc(bool blnOptimize)
        {
            // With blnOptimize true, repeated data fields are merged or regrouped and subfields
            // sorted by code before the MARC text is rebuilt; false writes fields and subfields in
            // their XML order. A failure leaves DataInMarc empty with the message in ErrorInfo.
            l_DataInMarc = sfPriDataInXml2Marc(l_DataInXml, blnOptimize);
        }

        /// <summary>
        /// 参考指定的无重复记录数据对l_DataInMarc做重复化处理
        /// </summary>
        /// <param name="refDataInMarc">不重复数据库中的机读目录数据</param>
        public void sfOptimizeMarcByRefrence(string refDataInMarc)
        {
            // Builds a record from refDataInMarc's fields except those whose tag starts with 9,
            // plus this record's own 9xx fields, and stores it in both DataInXml and DataInMarc
            // with repeated fields merged. Example: a reference holding 010, 200 and 905 and a
            // current record holding 200, 905 and 999 yield 010 and 200 from the reference and 905
            // and 999 from the current record.
            try
            {
                string strReferenceInXml = sfPriDataInMarc2Xml(refDataInMarc);
                // Each field sits on one line, so the lazy pattern removes one whole 9xx
                // data-field element per match without crossing into the next line.
                strReferenceInXml = Regex.Replace(strReferenceInXml, @"<data-field tag='9.+?</data-field>", "");
                // Removing the closing root tag lets the 9xx fields be appended inside the root
                // before the tag is put back.
                strReferenceInXml = Regex.Replace(strReferenceInXml, STRING_MARC_TAIL, "");
                // The current record is converted fresh from DataInMarc, so edits made only to
                // DataInXml are not used.
                string strDataInXml = sfPriDataInMarc2Xml(l_DataInMarc);
                foreach (Match mchOneField in Regex.Matches(strDataInXml, @"<data-field tag='9.+?</data-field>"))
                {
                    strReferenceInXml += mchOneField.Value;
                }
                strReferenceInXml += STRING_MARC_TAIL;
                l_DataInXml = strReferenceInXml;
                // If the reference could not be converted, the assembled text has no root start
                // tag; this conversion then fails, records its message and stores an empty
                // DataInMarc, while DataInXml keeps the assembled text.
                l_DataInMarc = sfPriDataInXml2Marc(strReferenceInXml, true);
            }
            catch (Exception ex)
            {
                l_ErrorInfo = ex.Message;
            }
        }

        /// <summary>
        /// 检查图书题名重复
        /// </summary>
        /// <param name="marcData4Check">带查对的marc字符串</param>
        public bool sfCheckReduplicate(string marcData4Check, bool blnCompareCreator, bool blnComparePublisher, bool blnCompareVersion)
        {
            // Returns true only when every compared value matches after normalizing: the first
            // 200$a and the first 010$a are always compared, then 200$f, 205$a and 210$c when
            // their flags are set. A subfield missing from both records counts as equal, since
            // both sides stay "". Any exception gives false with the message in ErrorInfo.
            bool result = false;
            try
            {
                // Both records are converted fresh, so the current DataInXml is not used; a record
                // that cannot be converted yields "" and LoadXml below throws.
                string strDataInXml = sfPriDataInMarc2Xml(l_DataInMarc);
                string strDataToCheck = sfPriDataInMarc2Xml(marcData4Check);
                System.Xml.XmlDocument objXMLDocDBData = new System.Xml.XmlDocument();
                System.Xml.XmlDocument objXMLDocCheckData = new System.Xml.XmlDocument();
                objXMLDocDBData.LoadXml(strDataInXml);
                objXMLDocCheckData.LoadXml(strDataToCheck);
                System.Xml.XmlElement objDBElement = objXMLDocDBData.DocumentElement;
                System.Xml.XmlElement objCheckElement = objXMLDocCheckData.DocumentElement;

                // Character class of ASCII and full-width punctuation plus both kinds of space;
                // removing it before lowercasing makes "C++ Primer" and "c primer" both compare as
                // "cprimer".
                string strVerbiage = "[～！·＃￥％……—＊（）－——＋＝`《》？，。／　~!@#$%^&*()_\\-+=<>,.?/ ]";
                ////比较题名
                string strDBTZ = "";
                string strCheckTitleTZ = "";
                // SelectSingleNode returns the first $a under any 200 field in document order, so
                // later occurrences are not compared.
                if (objDBElement.SelectSingleNode(@"data-field[@tag=""200""]/subfield[@code=""a""]") != null)
                {
                    strDBTZ = objDBElement.SelectSingleNode(@"data-field[@tag=""200""]/subfield[@code=""a""]").InnerText;
                    strDBTZ = Regex.Replace(strDBTZ, strVerbiage, "", RegexOptions.IgnoreCase).Trim().ToLower();
                }
                if (objCheckElement.SelectSingleNode(@"data-field[@tag=""200""]/subfield[@code=""a""]") != null)
                {
                    strCheckTitleTZ = objCheckElement.SelectSingleNode(@"data-field[@tag=""200""]/subfield[@code=""a""]").InnerText;
                    strCheckTitleTZ = Regex.Replace(strCheckTitleTZ, strVerbiage, "", RegexOptions.IgnoreCase).Trim().ToLower();
                }
                // Title and ISBN are compared before the optional checks; a mismatch returns false
                // at once.
                if (strDBTZ != strCheckTitleTZ)
                {
                    return result;
                }

                //比较ISBN
                string strDBISBN = "";
                string strCheckTitleISBN = "";
                if (objDBElement.SelectSingleNode(@"data-field[@tag=""010""]/subfield[@code=""a""]") != null)
                {
                    strDBISBN = objDBElement.SelectSingleNode(@"data-field[@tag=""010""]/subfield[@code=""a""]").InnerText;
                    // Only ASCII and full-width hyphens are removed, so "12-345-6789" matches
                    // "123456789" but a value with inner spaces does not.
                    strDBISBN = Regex.Replace(strDBISBN, "[-－]", "", RegexOptions.IgnoreCase).Trim().ToLower();
                }
                if (objCheckElement.SelectSingleNode(@"data-field[@tag=""010""]/subfield[@code=""a""]") != null)
                {
                    strCheckTitleISBN = objCheckElement.SelectSingleNode(@"data-field[@tag=""010""]/subfield[@code=""a""]").InnerText;
                    strCheckTitleISBN = Regex.Replace(strCheckTitleISBN, "[-－]", "", RegexOptions.IgnoreCase).Trim().ToLower();
                }
                if (strDBISBN != strCheckTitleISBN)
                {
                    return result;
                }

                //比较分编责任
                if (blnCompareCreator)
                {
                    // Creator, edition and publisher checks run only when requested and use the
                    // same early return, so each enabled check can only turn a match into a
                    // mismatch.
                    string strDBCreator = "";
                    string strCheckTitleCreator = "";
                    if (objDBElement.SelectSingleNode(@"data-field[@tag=""200""]/subfield[@code=""f""]") != null)
                    {
                        strDBCreator = objDBElement.SelectSingleNode(@"data-field[@tag=""200""]/subfield[@code=""f""]").InnerText;
                        strDBCreator = Regex.Replace(strDBCreator, strVerbiage, "", RegexOptions.IgnoreCase).Trim().ToLower();
                    }
                    if (objCheckElement.SelectSingleNode(@"data-field[@tag=""200""]/subfield[@code=""f""]") != null)
                    {
                        strCheckTitleCreator = objCheckElement.SelectSingleNode(@"data-field[@tag=""200""]/subfield[@code=""f""]").InnerText;
                        strCheckTitleCreator = Regex.Replace(strCheckTitleCreator, strVerbiage, "", RegexOptions.IgnoreCase).Trim().ToLower();
                    }
                    if (strDBCreator != strCheckTitleCreator)
                    {
                        return result;
                    }
                }

                //比较版次
                if (blnCompareVersion)
                {
                    string strDBVersion = "";
                    string strCheckTitleVersion = "";
                    // Negated class: every run of characters other than digits and the listed
                    // edition characters is deleted, so "2nd ed." and "Ed. 2" both reduce to "2".
                    string strVerbiageVersion = "[^\\d一二三四五六七八九十稿写抄影刻写增重修订递后汇活字朱蓝套铅石本]+";
                    //数字 稿 写 抄 影 刻 写增 重修 订递 后汇 活字 朱 蓝 套 铅石  
                    if (objDBElement.SelectSingleNode(@"data-field[@tag=""205""]/subfield[@code=""a""]") != null)
                    {
                        strDBVersion = objDBElement.SelectSingleNode(@"data-field[@tag=""205""]/subfield[@code=""a""]").InnerText;
                        strDBVersion = Regex.Replace(strDBVersion, strVerbiageVersion, "", RegexOptions.IgnoreCase).Trim().ToLower();
                    }
                    if (objCheckElement.SelectSingleNode(@"data-field[@tag=""205""]/subfield[@code=""a""]") != null)
                    {
                        strCheckTitleVersion = objCheckElement.SelectSingleNode(@"data-field[@tag=""205""]/subfield[@code=""a""]").InnerText;
                        strCheckTitleVersion = Regex.Replace(strCheckTitleVersion, strVerbiageVersion, "", RegexOptions.IgnoreCase).Trim().ToLower();
                    }

                    if (strDBVersion != strCheckTitleVersion)
                    {
                        return result;
                    }
                }

                //比较出版社
                if (blnComparePublisher)
                {
                    string strDBPublisher = "";
                    string strCheckTitlePublisher = "";
                    if (objDBElement.SelectSingleNode(@"data-field[@tag=""210""]/subfield[@code=""c""]") != null)
                    {
                        strDBPublisher = objDBElement.SelectSingleNode(@"data-field[@tag=""210""]/subfield[@code=""c""]").InnerText;
                        strDBPublisher = Regex.Replace(strDBPublisher, strVerbiage, "", RegexOptions.IgnoreCase).Trim().ToLower();
                    }
                    if (objCheckElement.SelectSingleNode(@"data-field[@tag=""210""]/subfield[@code=""c""]") != null)
                    {
                        strCheckTitlePublisher = objCheckElement.SelectSingleNode(@"data-field[@tag=""210""]/subfield[@code=""c""]").InnerText;
                        strCheckTitlePublisher = Regex.Replace(strCheckTitlePublisher, strVerbiage, "", RegexOptions.IgnoreCase).Trim().ToLower();
                    }

                    if (strDBPublisher != strCheckTitlePublisher)
                    {
                        return result;
                    }
                }

                // Reached only when no enabled comparison returned early.
                result = true;
            }
            catch (Exception ex)
            {
                // Covers LoadXml failing on an empty conversion result, so an unparsable record is
                // reported as not a duplicate.
                l_ErrorInfo = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 从指定的xml文档中提取文档基本信息
        /// </summary>
        public void sfExtrctBibInfos(string fieldValue_Seperate, string subfieldValue_Seprate,
            string value_Connector, string scInfo_CodeList, bool blnTidyData)
        {
            // Refreshes DataInXml from DataInMarc and fills the Bib_ members from it;
            // fieldValue_Seperate joins occurrences of a tag and subfieldValue_Seprate joins
            // subfields inside one occurrence. With blnTidyData each list value is split on both
            // separators, de-duplicated and rejoined. Exceptions are logged through
            // ErrorProcessor, keeping every member assigned before the failure and leaving the
            // rest as they were.
            try
            {
                // Must run first: every sfGetComplexFieldValueFromDataInXml call below reads
                // DataInXml, not DataInMarc.
                l_DataInXml = sfPriDataInMarc2Xml(l_DataInMarc);
                l_Bib_Isbn = sfGetComplexFieldValueFromDataInXml("010$a", "", "", 0, 0);
                l_Bib_Issn = sfGetComplexFieldValueFromDataInXml("011$a", "", "", 0, 0);
                l_Bib_Coden = sfGetComplexFieldValueFromDataInXml("040$a", "", "", 0, 0);

                l_Bib_Title = sfGetComplexFieldValueFromDataInXml("200$a", "", "", 0, 0);

                l_Bib_Publish = sfGetComplexFieldValueFromDataInXml("210$c", "", "", 0, 0);
                l_Bib_ScInfo = new SortedList();
                // scInfo_CodeList is "/"-separated, e.g. "905$d/905$e" gives two entries; a code
                // listed twice makes SortedList.Add throw, ending the method before the class,
                // subject, title and contributor lists are rebuilt.
                foreach (string scInfoCode in scInfo_CodeList.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    l_Bib_ScInfo.Add(scInfoCode, sfGetComplexFieldValueFromDataInXml(scInfoCode, "", "", 0, 0));
                }


                l_Bib_Class = new SortedList();
                // Each value is extracted twice, once for the emptiness test and once to store;
                // both calls read the same DataInXml and return the same text.
                if (sfGetComplexFieldValueFromDataInXml("675$a", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Class.Add("675", sfGetComplexFieldValueFromDataInXml("675$a", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("676$a", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Class.Add("676", sfGetComplexFieldValueFromDataInXml("676$a", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }

                if (sfGetComplexFieldValueFromDataInXml("680$a", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Class.Add("680", sfGetComplexFieldValueFromDataInXml("680$a", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("690$a", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Class.Add("690", sfGetComplexFieldValueFromDataInXml("690$a", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }

                l_Bib_Subject = new SortedList();
                // The code string after "$" becomes a regex character class, so "600$abcgjxyz"
                // collects subfields a, b, c, g, j, x, y and z in the order they appear in each
                // field.
                if (sfGetComplexFieldValueFromDataInXml("600$abcgjxyz", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Subject.Add("600", sfGetComplexFieldValueFromDataInXml("600$abcgjxyz", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("601$abjxyz", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Subject.Add("601", sfGetComplexFieldValueFromDataInXml("601$abjxyz", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("602$afjxyz", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Subject.Add("602", sfGetComplexFieldValueFromDataInXml("602$afjxyz", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("605$ajxyz", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Subject.Add("605", sfGetComplexFieldValueFromDataInXml("605$ajxyz", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("606$ajxyz", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Subject.Add("606", sfGetComplexFieldValueFromDataInXml("606$ajxyz", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("607$ajxyz", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Subject.Add("607", sfGetComplexFieldValueFromDataInXml("607$ajxyz", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("608$ajxyz", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Subject.Add("608", sfGetComplexFieldValueFromDataInXml("608$ajxyz", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }

                l_Bib_Title_Extend = new SortedList();
                // The code "ai9" gathers $a, $i and $9, so this entry holds more than Bib_Title,
                // which reads $a alone.
                if (sfGetComplexFieldValueFromDataInXml("200$ai9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Title_Extend.Add("200", sfGetComplexFieldValueFromDataInXml("200$ai9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("500$ai9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Title_Extend.Add("500", sfGetComplexFieldValueFromDataInXml("500$ai9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("501$ae9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Title_Extend.Add("501", sfGetComplexFieldValueFromDataInXml("501$ae9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("510$aei", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Title_Extend.Add("510", sfGetComplexFieldValueFromDataInXml("510$aei", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("512$ae9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Title_Extend.Add("512", sfGetComplexFieldValueFromDataInXml("512$ae9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("513$aei9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Title_Extend.Add("513", sfGetComplexFieldValueFromDataInXml("513$aei9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("514$ae9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Title_Extend.Add("514", sfGetComplexFieldValueFromDataInXml("514$ae9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("515$a9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Title_Extend.Add("515", sfGetComplexFieldValueFromDataInXml("515$a9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("516$ae9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Title_Extend.Add("516", sfGetComplexFieldValueFromDataInXml("516$ae9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("517$ae9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Title_Extend.Add("517", sfGetComplexFieldValueFromDataInXml("517$ae9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("530$ab9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Title_Extend.Add("530", sfGetComplexFieldValueFromDataInXml("530$ab9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("531$ab", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Title_Extend.Add("531", sfGetComplexFieldValueFromDataInXml("531$ab", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("540$a9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Title_Extend.Add("540", sfGetComplexFieldValueFromDataInXml("540$a9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("541$ae9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Title_Extend.Add("541", sfGetComplexFieldValueFromDataInXml("541$ae9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }

                l_Bib_Contributor = new SortedList();
                // A tag absent from the record, or present with none of the listed subfields, adds
                // no key; e.g. a 701 holding only $4 is skipped.
                if (sfGetComplexFieldValueFromDataInXml("700$abg9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Contributor.Add("700", sfGetComplexFieldValueFromDataInXml("700$abg9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("701$abg9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Contributor.Add("701", sfGetComplexFieldValueFromDataInXml("701$abg9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("702$abg9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Contributor.Add("702", sfGetComplexFieldValueFromDataInXml("702$abg9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("710$abc9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Contributor.Add("710", sfGetComplexFieldValueFromDataInXml("710$abc9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("711$abc9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Contributor.Add("711", sfGetComplexFieldValueFromDataInXml("711$abc9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("712$abc9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Contributor.Add("712", sfGetComplexFieldValueFromDataInXml("712$abc9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("720$a9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Contributor.Add("720", sfGetComplexFieldValueFromDataInXml("720$a9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("721$a9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Contributor.Add("721", sfGetComplexFieldValueFromDataInXml("721$a9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }
                if (sfGetComplexFieldValueFromDataInXml("722$a9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0) != "")
                {
                    l_Bib_Contributor.Add("722", sfGetComplexFieldValueFromDataInXml("722$a9", fieldValue_Seperate, subfieldValue_Seprate, 0, 0));
                }

                // Tidying applies to the four lists only; Bib_ScInfo and the scalar values keep
                // their raw joined form.
                if (blnTidyData)
                {
                    string[] strSeperate = { fieldValue_Seperate, subfieldValue_Seprate };
                    for (int iTitle_Extend = 0; iTitle_Extend <= l_Bib_Title_Extend.Count - 1; iTitle_Extend++)
                    {
                        // Assigning through the indexer replaces the value of an existing key, so
                        // the count and key order stay fixed while the loop walks indexes.
                        l_Bib_Title_Extend[l_Bib_Title_Extend.GetKey(iTitle_Extend)] = sfTidyMultiValue(l_Bib_Title_Extend[l_Bib_Title_Extend.GetKey(iTitle_Extend)].ToString(), strSeperate, value_Connector);
                    }

                    string[] strSeperateSubject = { fieldValue_Seperate, subfieldValue_Seprate };
                    for (int iSubject = 0; iSubject <= l_Bib_Subject.Count - 1; iSubject++)
                    {
                        // Subjects are rejoined with "-" instead of value_Connector, e.g. "Physics
                        // / History # Physics" with separators " # " and " / " becomes
                        // "Physics-History".
                        l_Bib_Subject[l_Bib_Subject.GetKey(iSubject)] = sfTidyMultiValue(l_Bib_Subject[l_Bib_Subject.GetKey(iSubject)].ToString(), strSeperateSubject, "-");
                    }

                    string[] strSeperateClass = { fieldValue_Seperate, subfieldValue_Seprate };
                    for (int iClass = 0; iClass <= l_Bib_Class.Count - 1; iClass++)
                    {
                        l_Bib_Class[l_Bib_Class.GetKey(iClass)] = sfTidyMultiValue(l_Bib_Class[l_Bib_Class.GetKey(iClass)].ToString(), strSeperateClass, value_Connector);
                    }

                    string[] strSeperateContributor = { fieldValue_Seperate, subfieldValue_Seprate };
                    for (int iContributora = 0; iContributora <= l_Bib_Contributor.Count - 1; iContributora++)
                    {
                        l_Bib_Contributor[l_Bib_Contributor.GetKey(iContributora)] = sfTidyMultiValue(l_Bib_Contributor[l_Bib_Contributor.GetKey(iContributora)].ToString(), strSeperateContributor, value_Connector);
                    }
                }

            }
            catch (Exception ex)
            {
                // Failures here go to ErrorProcessor's log, not ErrorInfo.
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
        }

        /// <summary>
        /// Splits on every separator string, drops empty pieces, keeps the first copy of each
        /// exact, case-sensitive duplicate and joins the rest in original order; "a / b # a" with
        /// separators " # " and " / " and connector ", " becomes "a, b". On an exception the source
        /// string is returned unchanged.
        /// </summary>
        protected string sfTidyMultiValue(string sourceString, string[] seprate, string connector)
        {
            string result = sourceString;
            try
            {
                ArrayList arrContainer = new ArrayList();
                foreach (string eachValue in sourceString.Split(seprate, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!arrContainer.Contains(eachValue))
                    {
                        arrContainer.Add(eachValue);
                    }
                }

                string[] strUniqueValue = new string[arrContainer.Count];
                arrContainer.CopyTo(strUniqueValue);
                result = string.Join(connector, strUniqueValue);
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }

        /// <summary>
        /// Returns the text of chosen subfields across every occurrence of one tag in DataInXml.
        /// field_subField_Code is a three-character tag, one separator character and the codes,
        /// e.g. "606$ajxyz"; a bare tag takes all lower-case and digit codes. When intAddress is
        /// above -1 and intLength above 0, each value is cut to that substring. Any exception, such
        /// as a code shorter than three characters or a substring past the end of a value, logs the
        /// error and returns "".
        /// </summary>
        protected string sfGetComplexFieldValueFromDataInXml(string field_subField_Code, string fieldValue_Separator, string subFieldValue_Separator,
            int intAddress, int intLength)
        {
            string result = "";
            try
            {
                string fieldID = field_subField_Code.Substring(0, 3);
                string subFieldID = "";
                if (field_subField_Code.Length > 3)
                {
                    // Substring(4) skips the separator without checking it, so "200$a" and "200 a"
                    // both select subfield a.
                    subFieldID = field_subField_Code.Substring(4);
                }
                string strOutPut = "";
                // Control fields have no subfields; the lookbehind needs '>' right after the
                // quoted tag, which fits <control-field tag='001'> but not a data-field start tag
                // carrying an indicator attribute. Only the first occurrence is returned, and an
                // absent tag yields the empty Match.Value.
                if (fieldID == "001" || fieldID == "005")
                {
                    if (Regex.Match(DataInXml, @"(?<=tag='" + fieldID + "'>).+?(?=</)") == null)
                    {
                        strOutPut = "";
                    }
                    else
                    {
                        strOutPut = Regex.Match(DataInXml, @"(?<=tag='" + fieldID + "'>).+?(?=</)").Value;
                    }
                }
                else
                {
                    if (Regex.Match(DataInXml, @"(?<=tag='" + fieldID + "'>).+?(?=</)") == null)
                    {
                        strOutPut = "";
                    }
                    else
                    {
                        // The field pattern's lookbehind accepts any text between the quoted tag
                        // and the first '>', skipping the indicator attribute, and captures up to
                        // </data-field on the same line: one match per occurrence, which relies on
                        // sfPriDataInMarc2Xml putting each field on its own line.
                        if (subFieldID == "")
                        {
                            //提取所有同类型的字段
                            foreach (Match mchEachField in Regex.Matches(DataInXml, @"(?<=tag='" + fieldID + @"'.+?>).+?(?=</data-field)"))
                            {
                                // With no codes given, the class [a-z0-9] takes every lower-case
                                // and digit subfield, so upper-case codes such as $A are left out.
                                string strEachFieldValue = "";
                                //提取字段下所有相同代码的子字段
                                foreach (Match mchSubField in Regex.Matches(mchEachField.Value, @"(?<=<subfield code='[a-z0-9]'>).+?(?=</subfield>)"))
                                {
                                    // All callers in this class pass 0, 0 and get whole values; a
                                    // positive length on a shorter value makes Substring throw and
                                    // the whole result becomes "".
                                    if (intAddress > -1 && intLength > 0)
                                    {
                                        strEachFieldValue = (strEachFieldValue == "")
                                            ? mchSubField.Value.Substring(intAddress, intLength)
                                            : strEachFieldValue + subFieldValue_Separator + mchSubField.Value.Substring(intAddress, intLength);
                                    }
                                    else
                                    {
                                        strEachFieldValue = (strEachFieldValue == "") ? mchSubField.Value : strEachFieldValue + subFieldValue_Separator + mchSubField.Value;
                                    }
                                }
                                // Occurrences join with fieldValue_Separator and subfields within
                                // one with subFieldValue_Separator; an occurrence with no matching
                                // subfield adds an empty piece, absorbed while the output is still
                                // empty but otherwise leaving a bare separator, e.g. "x" then ""
                                // gives "x" plus the separator.
                                strOutPut = (strOutPut == "") ? strEachFieldValue : strOutPut + fieldValue_Separator + strEachFieldValue;
                            }
                        }
                        else
                        {
                            //提取所有同类型的字段
                            foreach (Match mchEachField in Regex.Matches(DataInXml,
                                @"(?<=tag='" + fieldID + @"'.+?>).+?(?=</data-field)"))
                            {
                                string strEachFieldValue = "";
                                //提取字段下所有相同代码的子字段
                                foreach (Match mchSubField in Regex.Matches(mchEachField.Value,
                                    "(?<=<subfield code='[" + subFieldID + "]'>).+?(?=</subfield>)"))
                                {
                                    // subFieldID is pasted into a character class, so "abg9"
                                    // matches any one of a, b, g and 9, and subfields come out in
                                    // field order, not in the order the codes were listed.
                                    if (intAddress > -1 && intLength > 0)
                                    {
                                        strEachFieldValue = (strEachFieldValue == "")
                                            ? mchSubField.Value.Substring(intAddress, intLength)
                                            : strEachFieldValue + subFieldValue_Separator + mchSubField.Value.Substring(intAddress, intLength);
                                    }
                                    else
                                    {
                                        strEachFieldValue = (strEachFieldValue == "")
                                            ? mchSubField.Value
                                            : strEachFieldValue + subFieldValue_Separator + mchSubField.Value;
                                    }
                                }
                                strOutPut = (strOutPut == "") ? strEachFieldValue : strOutPut + fieldValue_Separator + strEachFieldValue;
                            }
                        }
                    }
                }
                // Matching runs on escaped XML text, so entities written by sfFormatXmlString are
                // turned back into characters only here.
                result = sfRecoveryEncodingString(strOutPut);
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }

            return result;
        }

        /// <summary>
        /// 将机读目录数据转换为Xml数据流
        /// </summary>
        /// <param name="i_DataInMrc">机读目录数据</param>
        protected string sfPriDataInMarc2Xml(string i_DataInMrc)
        {
            // Repairs the 24-character leader, splits the directory into 12-character entries and
            // the data area on \x1E, and writes one XML element per field. Fields are paired with
            // directory entries by position; the length and start parts of each entry are ignored.
            // Any error, including input shorter than 36 characters, returns "" with ErrorInfo
            // taken from the VB Err object, which Err().Raise fills for the two checks below.
            string result = "";
            try
            {
                //头标区
                string strHeader = "";
                string strXmlHeader = STRING_XML_HEADER + "\r\n";
                //目次区-域
                string strFieldArea = "";
                //数据区-域
                string strDataArea = "";
                //转换后的字段内容
                string strFieldsInXml = "";
                string strBlockInfo, strBlock, strTagInfo, strEndMark, strIndicationInfor;
                int iStartPoint;
                int iDataBaseAddress;
                int iBlockCount;
                string[] acBlockInfo = new string[0];
                string[] acFields = new string[0];

                //从这部分开始检查并整理头标区
                string strDataInMarc = i_DataInMrc.Trim();
                // 36 is the 24-character leader plus one 12-character directory entry, the
                // smallest record accepted.
                if (strDataInMarc.Length < 36)
                {
                    // Err().Raise sets the VB Err description and throws, so control jumps to the
                    // catch below, which copies that description to ErrorInfo.
                    Information.Err().Raise(-2147220989, null, "输入数据非合法的机读目录记录", null, null);
                }

                // Each leader position is checked and replaced with a default when it holds an
                // unexpected character, and the repaired parts are reassembled further down.
                strHeader = strDataInMarc.Substring(0, 24);
                //========0-4位，记录长度=======
                string strDataLength_0_5 = strHeader.Substring(0, 5);
                if ((Regex.Matches(strDataLength_0_5, @"\D").Count) > 0)
                {
                    // Adding 100000 and dropping the leading digit zero-pads to five digits, e.g.
                    // a 1234-character record gives "101234" and then "01234"; lengths of 100000
                    // or more keep only their last five digits.
                    strDataLength_0_5 = (strDataInMarc.Length + 100000).ToString().Substring(1, 5);
                }

                //=========5位，记录状态===========
                string strDataStatus_5_6 = strHeader.Substring(5, 1);
                // Record status must be one of c, d, n, o, p; anything else becomes "n".
                if (Regex.Matches(strDataStatus_5_6, "[^cdnop]").Count > 0)
                {
                    strDataStatus_5_6 = "n";
                }

                //=========6-9位，执行代码：记录类型、书目级别、层次等级===========
                string strImplementCode_6_10 = strHeader.Substring(6, 4);
                // Positions 6 to 9 are checked one by one: type falls back to "a", level to "m",
                // position 8 to a space, and position 9 is reset to a space whatever it held.
                if (Regex.Matches(strImplementCode_6_10.Substring(0, 1), "[^abcdefgijklmruv]").Count > 0)
                {
                    strImplementCode_6_10 = "a" + strImplementCode_6_10.Substring(1, 3);
                }

                if (Regex.Matches(strImplementCode_6_10.Substring(1, 1), "[^amsc]").Count > 0)
                {
                    strImplementCode_6_10 = strImplementCode_6_10.Substring(0, 1) + "m" + strImplementCode_6_10.Substring(2, 2);
                }

                if (Regex.Matches(strImplementCode_6_10.Substring(2, 1), "[^ 012]").Count > 0)
                {
                    strImplementCode_6_10 = strImplementCode_6_10.Substring(0, 2) + " " + strImplementCode_6_10.Substring(3, 1);
                }

                strImplementCode_6_10 = strImplementCode_6_10.Substring(0, 3) + " ";

                //=========10位，指示符长度===========
                string strIndicatingStringLength_10_11 = "2";

                //=========11位，子字段标识符长度===========
                string strSubFieldCode_11_12 = "2";

                //=========12-16位，基地址===========
                string strBaseAddress_12_17 = strHeader.Substring(12, 5);
                // A numeric base address is used as given here and checked below; a non-numeric
                // one is replaced by the 1-based position of the first \x1E, which ends the
                // directory. For a leader plus three entries that terminator sits at index 60,
                // giving 61, which as a 0-based index is the first data character.
                if ((Regex.Matches(strBaseAddress_12_17, "\\D").Count) > 0)
                {
                    iDataBaseAddress = strDataInMarc.IndexOf(CHAR_MARCFIELDSPLIT) + 1;
                }
                else
                {
                    iDataBaseAddress = int.Parse(strBaseAddress_12_17);
                }

                //=========17-19位，记录附加定义===========
                string strDataBlock_17_20 = strHeader.Substring(17, 3);
                // Positions 17 and 18 fall back to a space when outside " 123" and " in", and
                // position 19 is cleared whatever it held.
                if (Regex.Matches(strDataBlock_17_20.Substring(0, 1), "[^ 123]").Count > 0)
                {
                    strDataBlock_17_20 = " " + strDataBlock_17_20.Substring(1, 2);
                }

                if (Regex.Matches(strDataBlock_17_20.Substring(1, 1), "[^ in]").Count > 0)
                {
                    strDataBlock_17_20 = strDataBlock_17_20.Substring(0, 1) + " " + strDataBlock_17_20.Substring(2, 1);
                }

                strDataBlock_17_20 = strDataBlock_17_20.Substring(0, 2) + " ";

                //=========20-23位，地址目次区结构===========
                string strRecordVist_20_24 = strHeader.Substring(20, 4);
                // Only position 23 survives from the input; positions 20 to 22 are rewritten as
                // "45 ", and an unexpected position 23 makes the whole group "45 2".
                if (Regex.Matches(strRecordVist_20_24.Substring(3, 1), "[^ 012345]").Count > 0)
                {
                    strRecordVist_20_24 = "45 2";
                }
                else
                {
                    strRecordVist_20_24 = "45 " + strRecordVist_20_24.Substring(3, 1);
                }

                //检查基地址
                if (strDataInMarc.Substring(iDataBaseAddress - 1, 1) != CHAR_MARCFIELDSPLIT)
                {
                    // Reached when the character just before the base address is not \x1E; the
                    // address is recomputed from the first \x1E and becomes 0 when the record has
                    // none, which the check below rejects.
                    iDataBaseAddress = strDataInMarc.IndexOf(CHAR_MARCFIELDSPLIT) + 1;
                }

                //检查目次区
                if ((strDataInMarc.Substring(24, 5)) == "00100" || (strDataInMarc.Substring(24, 5)) == "00500")
                {
                    // The directory normally begins right after the leader; "00100" or "00500"
                    // there, tag 001 or 005 followed by "00", confirms it, and iStartPoint is
                    // 1-based, so 25 means index 24.
                    iStartPoint = 25;
                }
                else
                {
                    // Otherwise the directory is taken to start at the first "00100" anywhere in
                    // the record; if there is none, IndexOf gives -1, iStartPoint becomes 0 and
                    // the Substring below throws, ending the conversion.
                    iStartPoint = strDataInMarc.IndexOf("00100") + 1;
                }

                // A zero base address means no \x1E was found at all.
                if (iDataBaseAddress == 0)
                {
                    Information.Err().Raise(-2147220989, null, "输入数据非合法的机读目录记录，无法找到数据区基地址。", null, null);
                }

                // The corrected base address is written back zero-padded, e.g. 61 becomes "00061".
                strBaseAddress_12_17 = (100000 + iDataBaseAddress).ToString().Substring(1, 5);

                // The reassembled leader is 24 characters: 5 + 1 + 4 + 1 + 1 + 5 + 3 + 4.
                strHeader = strDataLength_0_5 + strDataStatus_5_6 + strImplementCode_6_10
                    + strIndicatingStringLength_10_11 + strSubFieldCode_11_12
                    + strBaseAddress_12_17 + strDataBlock_17_20 + strRecordVist_20_24;


                ///对字段进行拆分
                ///目次信息保存在acBlockInfo中，内容数据保存在acFields中
                strFieldArea = strDataInMarc.Substring(iStartPoint - 1, iDataBaseAddress - iStartPoint);

                //提取目次信息，保存在acBlockInfo中
                iBlockCount = strFieldArea.Length / 12;
                // The directory runs from position iStartPoint to the one before the terminator,
                // e.g. 25 to 60 for 36 characters, giving three entries; a remainder shorter than
                // 12 characters is dropped by the integer division.
                acBlockInfo = new string[iBlockCount];
                for (int iBlockinfo = 0; iBlockinfo <= iBlockCount - 1; iBlockinfo++)
                {
                    acBlockInfo[iBlockinfo] = strFieldArea.Substring(iBlockinfo * 12, 12);
                }

                //提取数据区内容
                strDataArea = strDataInMarc.Substring(iDataBaseAddress);
                // Drops the final two characters, expected to be \x1E\x1D; the rest then splits on
                // \x1E into one piece per field, e.g. "F1\x1EF2\x1E\x1D" gives "F1" and "F2",
                // piece i going with directory entry i. A record with more entries than pieces
                // makes acFields[i] throw and the conversion returns "".
                strDataArea = strDataArea.Substring(0, strDataArea.Length - 2);


                //读取内容数据
                acFields = Strings.Split(strDataArea, CHAR_MARCFIELDSPLIT, -1, CompareMethod.Binary);

                //开始拆分
                iBlockCount = 0;
                for (; iBlockCount <= acBlockInfo.GetUpperBound(0); iBlockCount++)
                {
                    strBlockInfo = acBlockInfo[iBlockCount].Substring(0, 3);
                    // Non-digit tag characters become "0", e.g. "2a0" is read as "200", which also
                    // keeps every tag numeric for sfDivFieldToSubField.
                    strBlockInfo = Regex.Replace(strBlockInfo, @"[\D]", "0");
                    strBlock = acFields[iBlockCount];
                    // 001 and 005 become control fields without indicators; every other tag is a
                    // data field whose first two characters are indicators.
                    if (strBlockInfo == "-01" || strBlockInfo == "001" || strBlockInfo == "005")
                    {
                        strTagInfo = "<control-field tag='" + strBlockInfo + "'>";
                        strEndMark = "</control-field>";
                    }
                    else
                    {

                        //提取串指示符
                        strIndicationInfor = strBlock.Substring(0, 2);
                        // Indicator characters other than a space, a lower-case letter or a digit
                        // become spaces, e.g. "#1" becomes " 1", so no quote or '<' can reach the
                        // attribute.
                        strIndicationInfor = Regex.Replace(strIndicationInfor, @"[^ a-z\d]", " ");

                        strTagInfo = "<data-field tag='" + strBlockInfo + "' indicator='" + strIndicationInfor + "'>";
                        strEndMark = "</data-field>";
                    }

                    //补充子字段代码
                    strBlock = sfDivFieldToSubField(strBlock, strBlockInfo);

                    //合并到数据段
                    strFieldsInXml = strFieldsInXml + strTagInfo + strBlock;
                    // The line break after each element matters: the regex lookups elsewhere use
                    // '.', which does not cross "\n", to keep each match inside one field.
                    strFieldsInXml = strFieldsInXml + strEndMark + "\r\n";
                }

                // The repaired leader travels as the root's header attribute; sfPriDataInXml2Marc
                // reads positions 5 to 11 and 17 to 23 from it and recomputes length and base
                // address.
                strHeader = "<marc header='" + strHeader + "'>";
                result = strXmlHeader + strHeader + "\r\n" + strFieldsInXml + STRING_MARC_TAIL;
            }
            catch (Exception)
            {
                l_ErrorInfo = Information.Err().Description;
            }

            return result;
        }

        /// <summary>
        /// 将Xml数据流转换为机读目录数据
        /// </summary>
        /// <param name="i_DataInXml">Xml格式的文件流</param>
        /// <param name="blnOptimize">是否采用8xx重复的方式输出</param>
        protected string sfPriDataInXml2Marc(string i_DataInXml, bool blnOptimize)
        {
            // Rebuilds MARC text from XML whose root header attribute holds the leader and whose
            // children are control-field or data-field elements. Leader, one directory entry per
            // field and the data area are built in one pass, with lengths counted by
            // sfGetRealLength, so they are byte counts in the system ANSI code page rather than
            // character counts. Any error returns "" with the message in ErrorInfo.
            string result = "";
            try
            {
                XmlDocument objXmlDoc = new XmlDocument();
                // Trimmed first because LoadXml rejects whitespace before the XML declaration.
                objXmlDoc.LoadXml(i_DataInXml.Trim());

                // Merging runs on the parsed document and replaces its content while keeping the
                // header attribute read next; if that attribute is missing, sfOptimizeMarcInXml
                // fails, logs, and the document is used unmerged.
                if (blnOptimize)
                {
                    objXmlDoc = sfOptimizeMarcInXml(objXmlDoc);
                }

                // Get all child nodes
                XmlElement objRootElement;
                string strHeader = "";
                string strType = "";//------描述
                string strSubType = "";//----大写字符
                string strPos7 = "";//-------大写字符或者半角的阿拉伯数字
                string strPos8 = "";//-------半角空格或者英文大写字符
                string strSubFieldCodes = "";//半角的阿拉伯数字
                string strBaseAddress = "";//--半角的阿拉伯数字
                string strOptional = "";//-----半角空格或者英文大写字符
                string strTagDir = "";
                int iDataLength = 0;
                string strNDataLength = "";
                string strDataArea = "";

                objRootElement = objXmlDoc.DocumentElement;
                strHeader = sfGetNodeAttribute(objRootElement, "header");
                // Without a header, defaults are used for status, type, positions 10 and 11, 17 to
                // 19 and 20 to 23.
                if (strHeader.Length == 0)
                {
                    strType = "n";
                    strSubType = "am0 ";
                    strPos7 = "2";
                    strPos8 = "2";
                    strSubFieldCodes = "   ";
                    strOptional = "45 2";
                }

                // A 14-character header is the leader without length and base address: status,
                // four type characters, positions 10 and 11, 17 to 19 and 20 to 23. Any length
                // other than 0, 14 or 24 leaves all six parts empty, so the rebuilt leader holds
                // only the ten computed digits.
                if (strHeader.Length == 14)
                {
                    strType = strHeader.Substring(0, 1);
                    strSubType = strHeader.Substring(1, 4);
                    strPos7 = strHeader.Substring(5, 1);
                    strPos8 = strHeader.Substring(6, 1);
                    strSubFieldCodes = strHeader.Substring(7, 3);
                    strOptional = strHeader.Substring(10, 4);
                }

                // A full 24-character leader, as sfPriDataInMarc2Xml writes it; its length and
                // base-address digits are discarded and recomputed.
                if (strHeader.Length == 24)
                {
                    strType = strHeader.Substring(5, 1);
                    strSubType = strHeader.Substring(6, 4);
                    strPos7 = strHeader.Substring(10, 1);
                    strPos8 = strHeader.Substring(11, 1);
                    strSubFieldCodes = strHeader.Substring(17, 3);
                    strOptional = strHeader.Substring(20, 4);
                }

                iDataLength = 0;

                string strCurrentType = "", strCurrentContent = "", strCurrentIndicator = "", strCurrentSubType = "", strCurrentSubTypeContent = "";
                // Children are processed in document order, which becomes the directory and data
                // order; LoadXml drops whitespace between elements by default, so XML written by
                // this class yields only element children here.
                foreach (XmlNode objChild in objRootElement.ChildNodes)
                {
                    //....... Control Field
                    if (objChild.Name == "control-field")
                    {
                        strCurrentType = objChild.Attributes["tag"].Value;
                        // Each field's content starts with the \x1E instead of ending with it: the
                        // first \x1E closes the directory, each later one closes the previous
                        // field, and the \x1E in CHAR_MARCRECORDSEPARATOR closes the last, so the
                        // length counted here still covers a field's data plus its terminator and
                        // the offsets match the usual layout.
                        strCurrentContent = CHAR_MARCFIELDSPLIT + objChild.InnerText;
                    }
                    else
                    {
                        strCurrentType = objChild.Attributes["tag"].Value;
                        strCurrentContent = "";
                        // A missing indicator attribute becomes two spaces so the data keeps its
                        // two-character indicator prefix; a present attribute is copied as it is.
                        strCurrentIndicator = sfGetNodeAttribute(objChild, "indicator");
                        //判断字段是否存在指示符
                        if (strCurrentIndicator == "")
                        {
                            strCurrentIndicator = "  ";
                        }

                        foreach (XmlNode objDataFieldNode in objChild.ChildNodes)
                        {
                            if (objDataFieldNode.NodeType == XmlNodeType.Text)
                            {
                                // A 4xx linking field is kept as text, its subfield markers written as "$".
                                strCurrentContent = strCurrentContent + objDataFieldNode.InnerText.Replace("$", CHAR_MARCSUBFIELD);
                                continue;
                            }
                            // InnerText comes back with entities already decoded by XmlDocument,
                            // so no sfRecoveryEncodingString step is needed; a subfield without a
                            // code attribute is written with an empty code.
                            strCurrentSubType = sfGetNodeAttribute(objDataFieldNode, "code");
                            strCurrentSubTypeContent = objDataFieldNode.InnerText;
                            strCurrentContent = strCurrentContent + CHAR_MARCSUBFIELD + strCurrentSubType + strCurrentSubTypeContent;
                        }

                        // Adding terminator and indicators after the subfields are joined gives
                        // \x1E, two indicators, then \x1F plus code and value for each subfield.
                        strCurrentContent = CHAR_MARCFIELDSPLIT + strCurrentIndicator + strCurrentContent;
                    }

                    // Length in code-page bytes, not characters, so a double-byte character counts
                    // twice in the directory.
                    int iCurrentLength = sfGetRealLength(strCurrentContent);
                    // Directory entry: tag, four-digit length and five-digit offset from the base
                    // address, zero-padded by adding and dropping a leading digit, e.g. tag 200 of
                    // 25 bytes at offset 40 gives "200" "0025" "00040"; lengths of 10000 or more
                    // and offsets of 100000 or more keep only their last four or five digits.
                    strTagDir = strTagDir + strCurrentType + Strings.Mid((iCurrentLength + 10000).ToString(), 2) + Strings.Mid((iDataLength + 100000).ToString(), 2);
                    strDataArea = strDataArea + strCurrentContent;
                    iDataLength = iDataLength + iCurrentLength;
                }


                // Record length is the leader, directory, data and the two closing terminators;
                // base address is leader plus directory plus the \x1E that starts the first
                // field's content. A 36-character directory and 100 bytes of data give "00162" and
                // "00061".
                strNDataLength = Strings.Mid((100024 + sfGetRealLength(strTagDir + strDataArea) + 2).ToString(), 2);
                strBaseAddress = Strings.Mid((100024 + sfGetRealLength(strTagDir) + 1).ToString(), 2);

                // strPos7 and strPos8 fill leader positions 10 and 11 and strSubFieldCodes
                // positions 17 to 19, the same places the 24-character branch read them from.
                strHeader = strNDataLength + strType + strSubType + strPos7;
                strHeader = strHeader + strPos8 + strBaseAddress + strSubFieldCodes + strOptional;

                // The closing \x1E\x1D ends the last field and the record; sfPriDataInMarc2Xml
                // strips these two characters when reading back.
                result = strHeader + strTagDir + strDataArea + CHAR_MARCRECORDSEPARATOR;
            }
            catch (Exception ex)
            {
                l_ErrorInfo = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Runs from the constructor and fills the three tables in turn inside one try block, so an
        /// exception such as a duplicate key from Dictionary.Add leaves that table partly filled
        /// and the later ones null, with the error logged.
        /// </summary>
        protected void sfInitMarcDictionary()
        {
            try
            {
                #region 初始化字段重复替换词典

                //字段重复替换词典
                l_MarcRepeatDef = new Dictionary<string, bool>();
                // Each item is "tag[ code]<tab>0|1"; "1" is read as true.
                string[] strMarcRepeatDef = CHAR_Marc_RepeatDef.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string strOneItem in strMarcRepeatDef)
                {
                    string[] strKeyAndValue = strOneItem.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Only the exact text "1" yields true, e.g. "010\t1" stores "010" as true and
                    // "001\t0" stores "001" as false.
                    l_MarcRepeatDef.Add(strKeyAndValue[0], strKeyAndValue[1] == "1");
                }

                //字段必然替换词典

                l_MarcNecessDef = new Dictionary<string, bool>();
                string[] strMarcNecessDef = CHAR_Marc_NecessDef.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string strOneItem in strMarcNecessDef)
                {
                    string[] strKeyAndValue = strOneItem.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Same item layout and parsing as the repeat table.
                    l_MarcNecessDef.Add(strKeyAndValue[0], strKeyAndValue[1] == "1");
                }

                //字段文件列表词典

                l_MarcTitleDef = new Dictionary<string, string>();
                // The label table separates items with '#' instead of ','.
                string[] strMarcTitleDef = CHAR_Marc_TitleDef.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string strOneItem in strMarcTitleDef)
                {
                    string[] strKeyAndValue = strOneItem.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // The space between tag and code becomes "$", so "200 a" is stored as "200$a"
                    // and a bare tag stays as it is.
                    l_MarcTitleDef.Add(strKeyAndValue[0].Replace(" ", "$"), strKeyAndValue[1]);
                }

                #endregion
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
        }

        /// <summary>
        /// 计算字符实际宽度
        /// </summary>
        protected static int sfGetRealLength(string strSource)
        {
            // Counts characters by their width in the system ANSI code page: Strings.Asc returns a
            // negative value for a character encoded as two bytes in a double-byte code page such
            // as GB2312, which counts 2, and every other character counts 1. "ab" followed by one
            // such two-byte character gives 4.
            int iLen = 0;
            if (strSource.Length == 0)
            {
                return iLen;
            }

            for (int iLoop = 1; iLoop <= strSource.Length; iLoop++)
            {
                if (Strings.Asc(strSource.Substring(iLoop - 1, 1)) < 0)
                {
                    iLen += 2;
                }
                else
                {
                    iLen += 1;
                }
            }

            return iLen;
        }

        /// <summary>
        /// Returns "" when the node lacks the attribute or has no attribute collection; the
        /// resulting NullReferenceException is swallowed.
        /// </summary>
        protected static string sfGetNodeAttribute(XmlNode XmlNode, string strAttributesName)
        {
            string result = "";
            try
            {
                result = XmlNode.Attributes[strAttributesName].Value;
            }
            catch (Exception)
            {
            }

            return result;
        }


        /// <summary>
        /// 添加子字段到字符串中
        /// </summary>
        protected string sfDivFieldToSubField(string strValue, string strFieldCode)
        {
            // Turns one raw field (indicators plus data) into the XML content placed between its
            // start and end tags. Control fields are escaped whole; 4xx fields stay as escaped
            // text with each \x1F and \x1C shown as "$"; other fields become one subfield element
            // per \x1F-separated piece. Errors are logged and whatever was built so far is
            // returned.
            string result = "";
            try
            {
                int iLoop = 0;
                string i_Value = "";
                string o_BeginMark = "", o_EndMark = "", strMark = "";
                string[] acSigns = new string[0];

                if (strFieldCode == "001" || strFieldCode == "005" || !Information.IsNumeric(strFieldCode))
                {
                    result = sfFormatXmlString(strValue);
                    return result;
                }


                if (Strings.Left(strFieldCode, 1) == "4")
                {
                    // The two indicators are dropped and the embedded subfields kept as text, e.g.
                    // "0 \x1F1200  \x1FaX" becomes "$1200  $aX".
                    strValue = strValue.Substring(2);
                    strValue = strValue.Replace(CHAR_MARCSUBFIELD, "$");
                    strValue = strValue.Replace("\x1C", "$");
                    result = sfFormatXmlString(strValue);
                }
                else
                {
                    // Skips the two indicators and the \x1F expected right after them, so the data
                    // must start with a subfield delimiter or its first character is lost.
                    strValue = strValue.Substring(3);
                    // Example: "  \x1FaTitle\x1FbX" becomes "aTitle\x1FbX" and splits into
                    // "aTitle" and "bX".
                    acSigns = Strings.Split(strValue, CHAR_MARCSUBFIELD, -1, CompareMethod.Binary);

                    for (iLoop = 0; iLoop <= acSigns.GetUpperBound(0); iLoop++)
                    {
                        // The first character is the subfield code and the rest its value, giving
                        // <subfield code='a'>Title</subfield>; an empty piece, from two adjacent
                        // \x1F or a trailing one, makes Substring throw, so the field keeps only
                        // the subfields before it.
                        strMark = acSigns[iLoop].Substring(0, 1);
                        o_BeginMark = "<subfield code='" + strMark + "'>";
                        o_EndMark = "</subfield>";
                        // Values are trimmed and escaped, so leading and trailing spaces inside a
                        // subfield do not survive a round trip.
                        i_Value = sfFormatXmlString(acSigns[iLoop].Substring(1));
                        result = result + o_BeginMark + i_Value + o_EndMark;
                    }
                }


            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }

            return result;
        }

        /// <summary>
        /// 对符合Xml规范的字符串进行非法字符替换
        /// </summary>
        protected string sfFormatXmlString(string strSourceString)
        {
            // Trims, escapes the five XML special characters and replaces control characters,
            // producing text that fits inside single-quoted attributes or element content.
            string result = strSourceString.Trim();

            // The ampersand goes first; escaping it after the others would turn "&lt;" into
            // "&amp;lt;".
            result = result.Replace("&", STRING_XML_AMP);
            result = result.Replace("<", STRING_XML_LT);
            result = result.Replace(">", STRING_XML_GT);
            result = result.Replace("'", STRING_XML_APOS);
            result = result.Replace("\"", STRING_XML_QUOT);

            

            // Each run of control characters other than "\n" and "\r", tab included, collapses
            // into one space, e.g. "A\x1C\x1CB" becomes "A B"; this covers the characters
            // XmlDocument would reject.
            result = Regex.Replace(result,@"[\x00-\x09\x0B\x0C\x0E-\x1F]+", @" ");
            return result;
        }

        /// <summary>
        /// 恢复转换后的字符串
        /// </summary>
        protected string sfRecoveryEncodingString(string sourceString)
        {
            // Entities are unescaped in the same order they were escaped. That means a literal
            // "&amp;lt;" would come back as "<", not "&lt;".
            string result = sourceString.Replace(STRING_XML_AMP, "&");
            // Only the five named entities written by sfFormatXmlString are reversed; numeric
            // references such as "&#38;" are returned as they are.
            result = result.Replace(STRING_XML_LT, "<");
            result = result.Replace(STRING_XML_GT, ">");
            result = result.Replace(STRING_XML_APOS, "'");
            result = result.Replace(STRING_XML_QUOT, "\"");
            return result;
        }

        /// <summary>
        /// Rewrites the document so each data-field tag appears in one place: control fields first
        /// in their original order, then data fields grouped by tag in ascending tag order. A tag
        /// seen once keeps its field with sorted subfields; repeated tags are merged into one
        /// field, or into runs of non-overlapping occurrences when l_MarcRepeatDef marks the tag
        /// true. The same XmlDocument is reloaded and returned; on an error before the reload it
        /// comes back unchanged.
        /// </summary>
        protected XmlDocument sfOptimizeMarcInXml(XmlDocument XmlMarcDoc)
        {
            try
            {
                // Distinct tags only, kept sorted by key; the value repeats the key.
                SortedList slistFields = new SortedList();

                XmlElement XmlMarcRoot = XmlMarcDoc.DocumentElement;
                // A root without a header attribute throws here, so such documents are never
                // merged.
                string strHeader = XmlMarcRoot.Attributes["header"].Value;

                string currentTagNo;
                // Only data fields are collected; control fields are copied separately below.
                foreach (XmlElement eachField in XmlMarcRoot.SelectNodes("data-field "))
                {
                    currentTagNo = eachField.Attributes["tag"].Value;

                    if (!slistFields.ContainsKey(currentTagNo))
                    {
                        slistFields.Add(currentTagNo, currentTagNo);
                    }
                }


                // The new text carries only the header attribute, so any other root attributes are
                // dropped.
                string strXmlData = "<?xml version=\"1.0\" encoding=\"gb2312\"?> " + " <marc header='" + strHeader + "'>";


                //添加固定长控制字段
                foreach (XmlElement eachField in XmlMarcRoot.SelectNodes("control-field"))
                {
                    {
                        // OuterXml writes double-quoted attributes, unlike the single-quoted text
                        // from sfPriDataInMarc2Xml; both forms load the same.
                        strXmlData += eachField.OuterXml;
                    }
                }

                string subFieldLiterals, strDataFieldHeader;
                int iSubFieldLoop;
                // Iterating the sorted tags reorders data fields, e.g. fields 700, 200 and 010
                // come out as 010, 200 and 700.
                foreach (DictionaryEntry eachFieldNo in slistFields)
                {
                    currentTagNo = eachFieldNo.Key.ToString();
                    #region 记录包含当前编号的字段

                    //记录包含当前编号的字段
                    XmlNodeList xmlAllFieldsOfCurrentTagNoList = XmlMarcRoot.SelectNodes("data-field[@tag='" + currentTagNo + "']");
                    #endregion

                    #region 当前字段中没有重复字段

                    // A single occurrence keeps its own start tag and indicators; only its
                    // subfields are reordered.
                    if (xmlAllFieldsOfCurrentTagNoList.Count == 1)
                    {
                        //当前字段中没有重复字段
                        {
                            // The lazy match on OuterXml copies just the start tag with its
                            // attributes, which InnerXml leaves out.
                            strXmlData = strXmlData + Regex.Match(xmlAllFieldsOfCurrentTagNoList[0].OuterXml, "<data-field.+?>").Value;
                        }

                        {
                            strXmlData += sfSortSubFieldInOrder(xmlAllFieldsOfCurrentTagNoList[0].InnerXml);

                        }
                        strXmlData += "</data-field>";
                    }
                    #endregion

                    else
                    {
                        #region 当前字段存在重复

                        //当前字段存在重复
                        if (l_MarcRepeatDef.ContainsKey(currentTagNo) && l_MarcRepeatDef[currentTagNo])
                        {
                            //可重复
                            ArrayList arrSubFieldLiterals = new ArrayList();
                            // Reached for a tag marked repeatable. Occurrences are grouped in
                            // three parallel lists: the codes used so far, the joined subfield
                            // XML, and the start tag of each group's first occurrence.
                            ArrayList arrSubFieldLiterals_Content = new ArrayList();
                            ArrayList arrSubFieldLiterals_OuterXml = new ArrayList();

                            #region 根据子字段的分布，分层拆解当前字段
                            foreach (XmlElement eachField in xmlAllFieldsOfCurrentTagNoList)
                            {
                                subFieldLiterals = "";
                                //records all used subfield codes as current index
                                foreach (Match eachSubField in Regex.Matches(eachField.InnerXml, @"(?<=subfield code\=\x22).(?=\x22\>)"))
                                {
                                    // Codes are read from InnerXml, whose attributes are
                                    // double-quoted, and concatenated in field order, e.g. "af".
                                    subFieldLiterals += eachSubField.Value;
                                }

                                // The first occurrence opens the first group.
                                if (arrSubFieldLiterals.Count == 0)
                                {
                                    arrSubFieldLiterals.Add(subFieldLiterals);
                                    arrSubFieldLiterals_Content.Add(eachField.InnerXml);
                                    arrSubFieldLiterals_OuterXml.Add(Regex.Match(eachField.OuterXml, "<data-field.+?>").Value);
                                }
                                else
                                {
                                    // A later occurrence joins the last group only when none of
                                    // its codes already appear there. Example: occurrences using
                                    // $a, $b and $a give "a", then "[b]" finds nothing in "a" so
                                    // the group becomes "ab", then "[a]" matches "ab" and a new
                                    // group starts, leaving two fields.
                                    if (Regex.Matches(arrSubFieldLiterals[arrSubFieldLiterals.Count - 1].ToString(), "[" + subFieldLiterals + "]").Count == 0)
                                    {
                                        // Merged occurrences take the start tag, and so the
                                        // indicators, of the group's first occurrence.
                                        arrSubFieldLiterals[arrSubFieldLiterals.Count - 1] =
                                            arrSubFieldLiterals[arrSubFieldLiterals.Count - 1] + subFieldLiterals;
                                        arrSubFieldLiterals_Content[arrSubFieldLiterals.Count - 1] =
                                            arrSubFieldLiterals_Content[arrSubFieldLiterals.Count - 1].ToString() + eachField.InnerXml;
                                    }
                                    else
                                    {
                                        //append new field
                                        arrSubFieldLiterals.Add(subFieldLiterals);
                                        arrSubFieldLiterals_Content.Add(eachField.InnerXml);
                                        arrSubFieldLiterals_OuterXml.Add(Regex.Match(eachField.OuterXml, "<data-field.+?>").Value);
                                    }
                                }
                            }
                            #endregion

                            // Each group becomes one data field with its subfields sorted by code.
                            for (iSubFieldLoop = 0; iSubFieldLoop <= arrSubFieldLiterals.Count - 1; iSubFieldLoop++)
                            {
                                strXmlData = strXmlData + arrSubFieldLiterals_OuterXml[iSubFieldLoop]
                                            + sfSortSubFieldInOrder((string)arrSubFieldLiterals_Content[iSubFieldLoop]) + "</data-field>";
                            }
                        }
                        else
                        {

                            // Tag not marked repeatable or not in the table: all occurrences fold
                            // into one field under the first occurrence's start tag, e.g. two
                            // fields holding $a, $f and $a give one field holding $a, $a, $f.
                            strXmlData += Regex.Match(xmlAllFieldsOfCurrentTagNoList[0].OuterXml, "<data-field.+?>").Value;

                            strDataFieldHeader = "";
                            foreach (XmlElement eachField in xmlAllFieldsOfCurrentTagNoList)
                            {
                                strDataFieldHeader += eachField.InnerXml;
                            }

                            strXmlData += sfSortSubFieldInOrder(strDataFieldHeader);
                            strXmlData += "</data-field>";
                        }
                        #endregion
                    }
                }

                strXmlData += STRING_MARC_TAIL;

                // LoadXml replaces the whole content of the passed document, so the caller's
                // object itself changes; text that is not well-formed throws here and is logged.
                XmlMarcDoc.LoadXml(strXmlData);
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return XmlMarcDoc;
        }

        /// <summary>
        /// Reorders subfield elements by code: for each letter a to z the lower-case code and then
        /// the upper-case one, then digits 0 to 9, keeping the original order among equal codes.
        /// Codes b, A, a, 1 come out as a, A, b, 1. Elements with any other code, and text between
        /// elements, are dropped when at least one subfield was found.
        /// </summary>
        protected string sfSortSubFieldInOrder(string iContent)
        {
            string result;
            try
            {
                int i = 0;
                string strOutput = "";
                //拼接同代码的子字段
                for (i = Strings.Asc("a"); i <= Strings.Asc("z"); i++)
                {
                    // The patterns expect double-quoted code attributes as XmlDocument serializes
                    // them, and '.' stops at line breaks, so a value containing "\n" is not
                    // matched.
                    foreach (Match eachSubField in Regex.Matches(iContent, "<subfield code=\"" + Strings.Chr(i) + "\">.*?</subfield>"))
                    {
                        strOutput += eachSubField.Value;
                    }

                    foreach (Match eachSubField in Regex.Matches(iContent, @"<subfield code=""" + Strings.Chr(i).ToString().ToUpper() + @""">.*?</subfield>"))
                    {
                        strOutput += eachSubField.Value;
                    }
                }

                // Digit codes follow every letter code.
                for (i = 0; i <= 9; i++)
                {
                    foreach (Match eachSubField in Regex.Matches(iContent, "<subfield code=\"" + i + "\">.*?</subfield>"))
                    {
                        strOutput += eachSubField.Value;
                    }
                }

                // Content without subfield elements (a 4xx linking field's text) is kept as it is.
                result = strOutput.Length > 0 ? strOutput : iContent;
            }
            catch (Exception)
            {
                // On an exception the content is returned unsorted.
                result = iContent;
            }
            return result;
        }

    }
}
