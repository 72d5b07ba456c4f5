using System;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
  /// <summary>
  /// Marks which port-sharing meter category a meter class belongs to; the category is read from
  /// the single Category field.
  /// </summary>
  public class MeterCategoryAttribute : Attribute
  {
    public readonly MeterCategory Category;

    /// <summary>
    /// Specify the category of supported meters that shares communication ports.<para />
    /// Only a single meter model can occupy this category at once, lest USB ports be monopolized.<para />
    /// Only occupied the category on .Connect().
    /// </summary>
    /// <param name="category"></param>
    public MeterCategoryAttribute(MeterCategory category)
    {
      Category = category;
    }
  }
}
