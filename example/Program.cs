// Plays SQL Server's part for the three types, which SQL Server loads and which can't run here:
// parses the text as CAST('<text>' AS <type>) does, stores the value as a column does (Write,
// then Read into a new value) and reads or calls each member by name as a query does.
using System;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.SqlServer.Server;

Type[] types = { typeof(CPF), typeof(CNPJ), typeof(MireRex.DataTypes.CPFCNPJ) };
Type Find(string name) => types.FirstOrDefault(t => t.Name == name);
int Usage()
{
    Console.Error.WriteLine("usage: dotnet run --project example -- CPF|CNPJ|CPFCNPJ <text>|NULL [<Member> | <Method>=<text> | <Type>::<Method>] ...");
    return 1;
}

Type type = args.Length >= 2 ? Find(args[0]) : null;
if (type == null)
{
    return Usage();
}

object value = type.GetMethod("Parse", new[] { typeof(SqlString) })
    .Invoke(null, new object[] { args[1] == "NULL" ? SqlString.Null : new SqlString(args[1]) });

MemoryStream column = new MemoryStream();
((IBinarySerialize)value).Write(new BinaryWriter(column));
byte[] stored = column.ToArray();
object loaded = Activator.CreateInstance(type);
((IBinarySerialize)loaded).Read(new BinaryReader(new MemoryStream(stored)));
Console.WriteLine($"stored = {Convert.ToHexString(stored)}");
Console.WriteLine($"value = {loaded}");

foreach (string member in args.Skip(2))
{
    object result;
    string[] call = member.Split("::");
    string[] named = member.Split('=', 2);

    if (call.Length == 2)
    {
        MethodInfo method = Find(call[0])?.GetMethod(call[1], BindingFlags.Public | BindingFlags.Static, new[] { type });
        if (method == null)
        {
            return Usage();
        }
        result = method.Invoke(null, new[] { loaded }).ToString();
    }
    else
    {
        PropertyInfo property = named.Length == 1 ? type.GetProperty(named[0]) : null;
        MethodInfo method = type.GetMethod(named[0], named.Length == 1 ? Type.EmptyTypes : new[] { typeof(SqlString) });
        if (property == null && method == null)
        {
            return Usage();
        }
        // As in SQL Server, a member of a NULL value gives NULL and is not called.
        if (((INullable)loaded).IsNull)
        {
            result = null;
        }
        else if (property != null)
        {
            result = property.GetValue(loaded);
        }
        else
        {
            result = method.Invoke(loaded, named.Length == 1 ? null : new object[] { new SqlString(named[1]) });
        }
    }
    Console.WriteLine($"{member} = {result ?? "NULL"}");
}
return 0;
