/*
 * Supplies the current local time for a recipe argument that is still empty, and reports no change
 * when a value already exists.
 */
using System;
using Microsoft.Practices.RecipeFramework;

namespace CslaDBA.ValueProviders
{
  public class DateNowValueProvider : ValueProvider
  {
    public override bool OnBeginRecipe(object currentValue, out object newValue)
    {
      if (currentValue != null)
      {
        newValue = null;
        return false;
      }
      else
      {
        newValue = DateTime.Now;
        return true;
      }
    }
  }
}
