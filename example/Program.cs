// Does Sitecore's part, and no more: creates the patch's data provider with a connection string,
// and changes a template field's sharing as Sitecore does when the field's Shared or Unversioned box is changed.
using System;
using Sitecore.Data;
using Sitecore.Data.DataProviders;
using Sitecore.Data.Templates;

namespace Sitecore.Support.Example
{
  public static class Program
  {
    // Usage: <connection string> <field id> <current sharing> <new sharing>
    public static void Main(string[] args)
    {
      Sitecore.Support.Data.SqlServer.SqlServerDataProvider provider = new Sitecore.Support.Data.SqlServer.SqlServerDataProvider(args[0]);
      // The field carries its current sharing, which decides the table its values are moved from.
      TemplateField field = new TemplateField(new ID(Guid.Parse(args[1])), ParseSharing(args[2]));
      // Prints the provider's result, True or False.
      Console.WriteLine(provider.ChangeFieldSharing(field, ParseSharing(args[3]), new CallContext()));
    }

    // A name (Shared, Unversioned, Versioned) or a number; a number that names no sharing is handed on as it is.
    private static TemplateFieldSharing ParseSharing(string text)
    {
      // Case is ignored, so "shared" works; a name that is no sharing throws ArgumentException.
      return (TemplateFieldSharing)Enum.Parse(typeof(TemplateFieldSharing), text, true);
    }
  }
}
