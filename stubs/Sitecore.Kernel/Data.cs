// Stand-in for Sitecore's kernel (Sitecore.Kernel): the data types that the patch uses.
using System;
using System.Collections.Generic;

namespace Sitecore.Data
{
  /// <summary>
  /// Value holders for IDs, versions, languages and field definitions; this ID, unlike Sitecore's,
  /// has no Guid-based equality.
  /// </summary>
  public class ID
  {
    public static readonly ID Null = new ID(Guid.Empty);

    public ID(Guid guid)
    {
      Guid = guid;
    }

    public Guid Guid { get; }
  }

  public class Version
  {
    public Version(int number)
    {
      Number = number;
    }

    public int Number { get; }
  }
}

namespace Sitecore.Globalization
{
  public class Language
  {
    public Language(string name)
    {
      Name = name;
    }

    public string Name { get; }
  }
}

namespace Sitecore.Collections
{
  public class LanguageCollection : List<Sitecore.Globalization.Language>
  {
  }
}

namespace Sitecore.Data.Templates
{
  public enum TemplateFieldSharing
  {
    Versioned,
    Unversioned,
    Shared
  }

  public class TemplateField
  {
    public TemplateField(ID id, TemplateFieldSharing sharing)
    {
      ID = id;
      Sharing = sharing;
    }

    public ID ID { get; }

    public TemplateFieldSharing Sharing { get; }
  }
}
