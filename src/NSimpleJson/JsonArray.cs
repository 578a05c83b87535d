/*
 * Holds a JSON array's items in order, as SimpleJson builds them.
 */
namespace NSimpleJson
{
    using System.Collections.Generic;

    internal class JsonArray : List<object>
    {
    }
}
