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
    /// Photoshop-side helpers. For each cache key they remember which action set names a load
    /// added, both in $.global for this session and in a per-Photoshop-version file, so a set
    /// already present is not loaded twice.
    /// </summary>
    private const string Helpers = """
if (!$.global.SELTETIX_ATN_CACHE_V1) $.global.SELTETIX_ATN_CACHE_V1 = {};
function SeltetixActionSets(){
    var jieguo = [];
    for(var isoo = 1; ; isoo++){
        var cankao = new ActionReference();
        cankao.putIndex(charIDToTypeID("ASet"), isoo);
        try { jieguo.push(executeActionGet(cankao).getString(charIDToTypeID("Nm  "))); }
        catch(er) { break; }
    }
    return jieguo;
}
function SeltetixLoadAction(lujing, huancunJM){
    var yicun = $.global.SELTETIX_ATN_CACHE_V1[huancunJM];
    var huancunML = new Folder(Folder.userData.fsName + "/SeltetixActionCache/" + app.version);
    var huancunWJ = new File(huancunML.fsName + "/" + huancunJM + ".txt");
    if(!yicun && huancunWJ.exists){
        huancunWJ.encoding = "UTF-8";
        if(huancunWJ.open("r")){
            try {
                yicun = [];
                while(!huancunWJ.eof){
                    var wenben = huancunWJ.readln();
                    if(wenben) yicun.push(decodeURIComponent(wenben));
                }
            } catch(er){ yicun = null; }
            finally { huancunWJ.close(); }
        }
    }
    var dongzuoZ = SeltetixActionSets();
    var yijiaZ = yicun && yicun.length > 0;
    if(yijiaZ){
        var shengyu = dongzuoZ.slice(0);
        for(var isoo = 0; isoo < yicun.length; isoo++){
            var zhaodao = false;
            for(var jsoo = 0; jsoo < shengyu.length; jsoo++){
                if(shengyu[jsoo] === yicun[isoo]){ shengyu.splice(jsoo, 1); zhaodao = true; break; }
            }
            if(!zhaodao){ yijiaZ = false; break; }
        }
    }
    if(yijiaZ) return;
    var dongzuoWJ = new File(lujing);
    try {
        if(!dongzuoWJ.exists) throw new Error("动作文件不存在");
        app.load(dongzuoWJ);
        var jiazaiHZ = SeltetixActionSets();
        $.global.SELTETIX_ATN_CACHE_V1[huancunJM] = jiazaiHZ.slice(dongzuoZ.length);
    } catch(er) {
        throw new Error("配套动作加载失败：" + dongzuoWJ.displayName + "\n" + er.message);
    }
    // Cache failure must not turn a successful Photoshop load into a plugin failure.
    try {
        var genML = new Folder(Folder.userData.fsName + "/SeltetixActionCache");
        if(!genML.exists) genML.create();
        if(!huancunML.exists) huancunML.create();
        huancunWJ.encoding = "UTF-8";
        if(huancunWJ.open("w")){
            try {
                var xinzeng = $.global.SELTETIX_ATN_CACHE_V1[huancunJM];
                for(var isoo = 0; isoo < xinzeng.length; isoo++) huancunWJ.writeln(encodeURIComponent(xinzeng[isoo]));
            } finally { huancunWJ.close(); }
        }
    } catch(er){
        $.global.SELTETIX_ATN_CACHE_NOTE = "动作已加载，加载记录保存失败：" + er.message;
    }
}

""";

    /// <summary>
    /// Returns "" when the folder has no .atn files, so no helper code is injected at all.
    /// </summary>
    public static string Build(string pluginDir)
    {
        var actionFiles = Directory
            .EnumerateFiles(pluginDir, "*", SearchOption.AllDirectories)
            .Where(path => Path.GetExtension(path).Equals(".atn", StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var builder = new StringBuilder();
        foreach (var path in actionFiles)
        {
            // The key comes from the file content, so an edited .atn gets a new key and loads
            // again, while a moved file with the same bytes is still found in the cache.
            var actionHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
            var cacheKey = "atn_" + actionHash;
            // JSON string serialization produces valid quoted and escaped script literals for the
            // path and the key.
            builder.Append("SeltetixLoadAction(" + JsonSerializer.Serialize(Path.GetFullPath(path)) + ", " + JsonSerializer.Serialize(cacheKey) + ");\n");
        }
        if (builder.Length == 0) return "";
        // The IIFE keeps the helper functions out of the script's global scope.
        return "\n(function(){\n" + Helpers + builder + "})();\n";
    }
}
