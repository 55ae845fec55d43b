/*
 * Maps each dash-prefixed argument to the token after it, or to an empty string when the next
 * token is absent or also dash-prefixed. For example, {"-s","host","-u"} yields {-s: host, -u:
 * ""}; other tokens are skipped.
 */
using System;
using System.Collections.Generic;

namespace WelsaNex
{
    class ArgsParser
    {
        public static Dictionary<string,string> parse(string[] args)
        {
            Dictionary<string, string> rt = new Dictionary<string, string>();

            int j = args.Length;
            for (int i = 0; i < j; i++)
            {
                if (args[i].StartsWith("-") || args[i].StartsWith("--") )
                {
                    if (j > (i + 1))
                    {
                        if (args[i + 1].StartsWith("-") || args[i + 1].StartsWith("--"))
                        {
                            // Add throws if the same switch appears twice.
                            rt.Add(args[i], "");
                        }
                        else
                        {
                            rt.Add(args[i], args[i + 1]);
                        }
                    }
                    else
                    {
                        rt.Add(args[i],"");
                    }
                }
            }
            return rt;
        }

    }
}
