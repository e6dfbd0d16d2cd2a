/*
 * Bundles six settings lists into one record whose properties are init-only, though the lists
 * themselves stay mutable.
 */
using System.Collections.Generic;

namespace RenbeNex.Application.Contracts
{
    public sealed record RomSettingsDto(
      List<RomSettingsPD> PD,
      List<RomSettingsTD> TD,
      List<RomSettingsPT> PT,
      List<RomSettingsG> G,
      List<RomSettingsTN> TN,
      List<RomSettingsCP> CP
   );
}
