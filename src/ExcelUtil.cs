/*
 * Returns the non-blank lines of area.csv; splitting on CR and LF separately and dropping empties
 * absorbs CRLF endings and blank lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WindowsFormsApplication1
{
    class ExcelUtil
    {
        //所有的省市名，数据目录下的area.csv，一行一个
        public static List<string> getallarea()
        {
            return Util.getfile("area.csv").Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }
}
