using System.CodeDom.Compiler;
using System.ComponentModel;
using UnityEngine;
using UnityEngine.Scripting;
using UnityEngine.Serialization;

[EditorBrowsable(EditorBrowsableState.Never)]
[GeneratedCode("Unity.MonoScriptGenerator.MonoScriptInfoGenerator", null)]
partial class UnitySourceGeneratedAssemblyMonoScriptTypes_v1
{
    struct MonoScriptData
    {
        public byte[] FilePathsData;
        public byte[] TypesData;
        public int TotalTypes;
        public int TotalFiles;
        public bool IsEditorOnly;
    }
}
