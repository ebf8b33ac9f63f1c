/*
 * Shader code bodies of the weapon skin themes, keyed by CreatureCatalog.Species keys.
 * WeaponVisuals.BuildShaderCode puts one between its shared prefix and suffix. The bodies are
 * missing art, so each entry is a blank placeholder.
 */
using System.Collections.Generic;
using Strings = AppHost.StringTable;

namespace Engine;

public static class ShaderSnippets {
   /// <summary>One shader body per species key, in the order of CreatureCatalog.Species.</summary>
   public static readonly Dictionary<string, string> Bodies = new() {
      [Strings.abn()] = "",
      [Strings.abO()] = "",
      [Strings.abo()] = "",
      [Strings.abP()] = "",
      [Strings.abp()] = "",
      [Strings.abQ()] = "",
      [Strings.abq()] = "",
      [Strings.abR()] = "",
      [Strings.abr()] = "",
      [Strings.abS()] = "",
      [Strings.abs()] = "",
      [Strings.abT()] = "",
      [Strings.abt()] = "",
      [Strings.abU()] = "",
      [Strings.abu()] = "",
      [Strings.abV()] = "",
      [Strings.abv()] = "",
      [Strings.abW()] = "",
   };
}
