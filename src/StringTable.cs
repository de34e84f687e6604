/*
 * Loads localized strings from JSON text files in Resources into dictionaries and answers lookups
 * by key. Initialize must run before GetText. It loads the device language file, falling back to
 * English when that file is absent, and loads the English file as a second table. In the device
 * table, "|" is then turned into commas and the two characters backslash-n into newlines. GetText
 * tries the device table, then the English one, and returns the key prefixed with "#" when neither
 * has it or nothing was loaded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringTable
{
    const string commaReplacement = "|";

    static Dictionary<string, string> strTable;
    static Dictionary<string, string> strTableDefault;

    public static void Initialize()
    {
        SystemLanguage devLang = Application.systemLanguage;

        SystemLanguage defaultLang = SystemLanguage.English;

        // Files are named after the SystemLanguage enum value, so a French device loads
        // Resources/local/French.
        const string RESOURCE_PATH = "local/{0}";

        TextAsset langFile = Resources.Load<TextAsset>(String.Format(RESOURCE_PATH, devLang));

        TextAsset defaultLangFile = Resources.Load<TextAsset>(String.Format(RESOURCE_PATH, defaultLang));

        Debug.LogFormat("# String Table Initialize: {0} >>> {1}", String.Format(RESOURCE_PATH, devLang), langFile != null);

        DebugPossibleLanguages();

        // With no file for the device language, both tables are filled from the English file.
        if (langFile == null)
        {
            Debug.LogWarningFormat("#Language Not Available: {0}", devLang);

            langFile = Resources.Load<TextAsset>(String.Format(RESOURCE_PATH, SystemLanguage.English));
        }

        if (defaultLangFile != null)
        {
            strTableDefault = JsonHelper.Deserialize< Dictionary<string, string> >(defaultLangFile.text);
        }

        if(langFile != null)
        {
            strTable = JsonHelper.Deserialize< Dictionary<string, string> >(langFile.text);

            CheckTags();
        }
    }

    private static void CheckTags()
    {
        // The keys are copied first because assigning strTable[key] while enumerating Keys would
        // invalidate the enumerator.
        List<String> keys = new List<string>(strTable.Keys);

        for(int i = 0; i < keys.Count; i++)
        {
            String key = keys[i];

            ReplaceTag(key, commaReplacement, ",");

            ReplaceTag(key, @"\n", "\n");
        }
    }
    private static void ReplaceTag(String key, String tag, String val)
    {
        if(strTable[key].Contains(tag))
        {
            strTable[key] = strTable[key].Replace(tag, val);
        }
    }

    private static void CheckTagsDefault()
    {
        List<String> keys = new List<string>(strTableDefault.Keys);

        for(int i = 0; i < keys.Count; i++)
        {
            String key = keys[i];

            ReplaceTagDefault(key, commaReplacement, ",");

            ReplaceTagDefault(key, @"\n", "\n");
        }
    }

    private static void ReplaceTagDefault(String key, String tag, String val)
    {
        if(strTableDefault != null && strTableDefault[key].Contains(tag))
        {
            strTableDefault[key] = strTableDefault[key].Replace(tag, val);
        }
    }

    private static void DebugPossibleLanguages()
    {
    }

    public static string GetText(string key)
    {
        if(strTable != null)
        {
            if(strTable.ContainsKey(key))
                return strTable[key];
            else if(strTableDefault.ContainsKey(key))
                return strTableDefault[key];
        }

        // Example: GetText("play") with no such entry returns "#play", so a missing key shows up
        // in the UI.
        return "#" + key;
    }


}
