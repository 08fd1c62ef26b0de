/*
 * Builds an ExtendScript snippet that loads every .atn action file under a plugin folder into
 * Photoshop, skipping files whose action sets are already present. Build hashes each file and
 * emits one SeltetixLoadAction call per file after the embedded helper functions. Everything is
 * wrapped in one function, so the helpers stay out of global scope. For each content hash, the
 * helpers remember which action-set names a load added, both in a $.global table for the running
 * session and in a text file per Photoshop version. A file is reloaded only when those names are
 * no longer all present.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MidaNex;

internal static class ActionLoader
{
    /// <summary>
    /// Presence is checked as a multiset: saved sets [A, A] checked against loaded sets [A] find
    /// the second A missing, so the file is reloaded. The sets a load added are taken to be those
    /// past the old count, so new sets are expected at the end of the list. A failed cache write is
    /// kept in a global note instead of being raised.
    /// </summary>
    private const string Helpers = """
if (!$.global.SELTETIX_ATN_CACHE_V1) $.global.SELTETIX_ATN_CACHE_V1 = {};
function SeltetixActionSets(){
    var sets = [];
    for(var i = 1; ; i++){
        var reference = new ActionReference();
        reference.putIndex(charIDToTypeID("ASet"), i);
        try { sets.push(executeActionGet(reference).getString(charIDToTypeID("Nm  "))); }
        catch(er) { break; }
    }
    return sets;
}
function SeltetixLoadAction(actionPath, cacheKey){
    var savedSets = $.global.SELTETIX_ATN_CACHE_V1[cacheKey];
    var cacheFolder = new Folder(Folder.userData.fsName + "/SeltetixActionCache/" + app.version);
    var cacheFile = new File(cacheFolder.fsName + "/" + cacheKey + ".txt");
    if(!savedSets && cacheFile.exists){
        cacheFile.encoding = "UTF-8";
        if(cacheFile.open("r")){
            try {
                savedSets = [];
                while(!cacheFile.eof){
                    var line = cacheFile.readln();
                    if(line) savedSets.push(decodeURIComponent(line));
                }
            } catch(er){ savedSets = null; }
            finally { cacheFile.close(); }
        }
    }
    var setsBefore = SeltetixActionSets();
    var alreadyLoaded = savedSets && savedSets.length > 0;
    if(alreadyLoaded){
        var remaining = setsBefore.slice(0);
        for(var i = 0; i < savedSets.length; i++){
            var found = false;
            for(var j = 0; j < remaining.length; j++){
                if(remaining[j] === savedSets[i]){ remaining.splice(j, 1); found = true; break; }
            }
            if(!found){ alreadyLoaded = false; break; }
        }
    }
    if(alreadyLoaded) return;
    var actionFile = new File(actionPath);
    try {
        if(!actionFile.exists) throw new Error("动作文件不存在");
        app.load(actionFile);
        var setsAfter = SeltetixActionSets();
        $.global.SELTETIX_ATN_CACHE_V1[cacheKey] = setsAfter.slice(setsBefore.length);
    } catch(er) {
        throw new Error("配套动作加载失败：" + actionFile.displayName + "\n" + er.message);
    }
    // Cache failure must not turn a successful Photoshop load into a plugin failure.
    try {
        var rootFolder = new Folder(Folder.userData.fsName + "/SeltetixActionCache");
        if(!rootFolder.exists) rootFolder.create();
        if(!cacheFolder.exists) cacheFolder.create();
        cacheFile.encoding = "UTF-8";
        if(cacheFile.open("w")){
            try {
                var addedSets = $.global.SELTETIX_ATN_CACHE_V1[cacheKey];
                for(var i = 0; i < addedSets.length; i++) cacheFile.writeln(encodeURIComponent(addedSets[i]));
            } finally { cacheFile.close(); }
        }
    } catch(er){
        $.global.SELTETIX_ATN_CACHE_NOTE = "动作已加载，加载记录保存失败：" + er.message;
    }
}

""";

    public static string Build(string pluginDir)
    {
        // The match is recursive and ignores the case of the extension, and the ordinal
        // case-insensitive sort gives the same load order on every run.
        var actionFiles = Directory
            .EnumerateFiles(pluginDir, "*", SearchOption.AllDirectories)
            .Where(path => Path.GetExtension(path).Equals(".atn", StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var builder = new StringBuilder();
        foreach (var path in actionFiles)
        {
            // The key depends on file content, not path, so an edited file gets a new key and is
            // loaded again, while an identical copy at another path counts as already loaded.
            var actionHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
            var cacheKey = "atn_" + actionHash;
            // JSON string encoding also yields a valid JavaScript string literal, so backslashes
            // and quotes in Windows paths survive.
            builder.Append("SeltetixLoadAction(" + JsonSerializer.Serialize(Path.GetFullPath(path)) + ", " + JsonSerializer.Serialize(cacheKey) + ");\n");
        }
        // With no action files the caller gets an empty string and nothing extra is sent to
        // Photoshop.
        if (builder.Length == 0) return "";
        return "\n(function(){\n" + Helpers + builder + "})();\n";
    }
}
