namespace NSimpleJson
{
    using System.CodeDom.Compiler;

    [GeneratedCode("simple-json", "1.0.0")]
    internal interface IJsonSerializerStrategy
    {
        bool TrySerializeNonPrimitiveObject(object input, out object output);
    }
}
