/*
 * Copies chosen shader properties from one Material onto another, grouped into color, float and
 * texture lists. Each entry is read as an integer shader property ID when it parses as one, or
 * otherwise as a property name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HolidayHat.Extensions;

public static class MaterialExtensions
{
    public static void CopyPropsListFromMaterial(this Material to, Material from, List<string> colorsProps, List<string> floatProps, List<string> textureProps)
    {
        foreach (string colorsProp in colorsProps)
        {
            // For example "42" is used as property ID 42, while "_BaseColor" is looked up by name.
            // A property whose name is all digits would therefore be misread as an ID.
            if (int.TryParse(colorsProp, out int shaderColorPropertyIndex))
            {
                to.SetColor(shaderColorPropertyIndex, from.GetColor(shaderColorPropertyIndex));
                continue;
            }

            to.SetColor(colorsProp, from.GetColor(colorsProp));
        }

        foreach (string floatProp in floatProps)
        {
            if (int.TryParse(floatProp, out int shaderFloatPropertyIndex))
            {
                to.SetFloat(shaderFloatPropertyIndex, from.GetFloat(shaderFloatPropertyIndex));
                continue;
            }

            to.SetFloat(floatProp, from.GetFloat(floatProp));
        }

        foreach (string textureProperty in textureProps)
        {
            if (int.TryParse(textureProperty, out int shaderTexturePropertyIndex))
            {
                to.SetTexture(shaderTexturePropertyIndex, from.GetTexture(shaderTexturePropertyIndex));
                // Offset and scale are copied with the texture so its placement on the target
                // matches the source.
                to.SetTextureOffset(shaderTexturePropertyIndex, from.GetTextureOffset(shaderTexturePropertyIndex));
                to.SetTextureScale(shaderTexturePropertyIndex, from.GetTextureScale(shaderTexturePropertyIndex));
                continue;
            }

            to.SetTexture(textureProperty, from.GetTexture(textureProperty));
            to.SetTextureOffset(textureProperty, from.GetTextureOffset(textureProperty));
            to.SetTextureScale(textureProperty, from.GetTextureScale(textureProperty));
        }
    }
}
