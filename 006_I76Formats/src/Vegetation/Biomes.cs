/*
 * Holds the hand-set vegetation presets and turns a mission code, optionally with its Ground file
 * name, into the VegRegion to use. Each preset is a static readonly Biome with cell sizes, covers,
 * patch settings and two BiomeSpecies lists, one for shrubs and one for ground cover. For resolves
 * a region in three steps: a fixed table of mission codes, then four missions decided by the
 * Ground file's family letters and number, then any other mission by the family letters alone.
 * Static field initialisers run in textual order, so the presets must stay above SouthPlainsWeedy,
 * Every and the mission table that read them.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace I76.Formats.Vegetation;

/// <summary>The curated region list: <b>the one place to tune</b>. TRN
/// prose is written for humans, not for a sampler, so this is where a region's
/// vegetation is decided. Every number here is a first guess at species
/// proportions, band widths and covers; they exist "to be re-cut", and the
/// right values come from looking at rendered screenshots, not more
/// arithmetic. Keep every edit here.</summary>
public static class Biomes
{
    /// <summary>
    /// Mapped from most t and s missions. It is also the fallback for the Ground-family missions
    /// when the number is not 2, 3 or 5, and a01 uses it at Density 0.5. Its riparian covers equal
    /// its plain covers (0.09 shrubs, 0.62 ground), and its GroundCell of 1.5 is finer than the 2
    /// most presets use.
    /// </summary>
    public static readonly Biome SouthPlains = new()
    {
        // Dense. The south plains are grass plus brush; without this the
        // biome blends to bare.
        Name = "south plains", Tumbleweeds = 0.6f, Sward = 0.8f,
        TuftClump = 11f, ShrubCell = 4f, ShrubCover = 0.09f,
        RiparianShrubCover = 0.09f, GroundCell = 1.5f, GroundCover = 0.62f,
        RiparianGroundCover = 0.62f, PatchScale = 70f, Patchiness = 0.7f,
        Shrubs = new[]
        {
            new BiomeSpecies("mesquite", 0.7f, 0f, 0.5f, 45f, -0.3f, 0f, 0.12f),
            new BiomeSpecies("soapweed", 0.9f, 0f, 0.7f, RedianRadiusPx: 30f, Clump: 3.5f),
            new BiomeSpecies("sandsage", 0.9f, 0f, 0.6f, RedianRadiusPx: 35f, Riparian: -0.4f),
            new BiomeSpecies("pricklypear", 0.4f, 0f, 0.9f, RedianRadiusPx: 25f),
            new BiomeSpecies("cholla", 0.18f, 0f, 0.8f, RedianRadiusPx: 40f, Clump: 5f),
        },
        Ground = new[]
        {
            new BiomeSpecies("grama", 1.0f, 0f, 0.8f, RedianRadiusPx: 20f),
            new BiomeSpecies("buffalograss", 0.9f, 0f, 0.5f, RedianRadiusPx: 25f, Riparian: -0.5f),
            new BiomeSpecies("snakeweed", 0.22f, 0f, 0.7f, RedianRadiusPx: 18f, Overgraze: 0.7f),
            new BiomeSpecies("tumbleweed", 0.10f, 0f, 0.6f, RedianRadiusPx: 0f, Overgraze: 0.8f),
            new BiomeSpecies("indianblanket", 0.05f, 0f, 0.6f, RedianRadiusPx: 15f),
            new BiomeSpecies("horsemint", 0.04f, 0f, 0.6f, RedianRadiusPx: 15f),
            new BiomeSpecies("pricklypoppy", 0.03f, 0f, 0.5f, RedianRadiusPx: 20f, Overgraze: 0.5f),
        },
    };

    /// <summary>
    /// A copy of SouthPlains with only the listed members replaced, so its shrubs, cells and patch
    /// settings follow any edit to SouthPlains' initialiser. It needs SouthPlains to be initialised
    /// first. Its ground list raises snakeweed and tumbleweed (0.8 and 0.5 against 0.22 and 0.10)
    /// and lowers their Overgraze (0.3 and 0.4 against 0.7 and 0.8). It drops horsemint and
    /// buffalograss' Riparian. Only m06 uses it.
    /// </summary>
    public static readonly Biome SouthPlainsWeedy = SouthPlains with
    {
        Name = "south plains, weedy", Tumbleweeds = 1.0f, Sward = 0.55f,
        GroundCover = 0.50f, RiparianGroundCover = 0.50f,
        Ground = new[]
        {
            new BiomeSpecies("grama", 0.7f, 0f, 0.8f, RedianRadiusPx: 20f),
            new BiomeSpecies("buffalograss", 0.4f, 0f, 0.5f, RedianRadiusPx: 25f),
            new BiomeSpecies("snakeweed", 0.8f, 0f, 0.7f, RedianRadiusPx: 18f, Overgraze: 0.3f),
            new BiomeSpecies("tumbleweed", 0.5f, 0f, 0.6f, RedianRadiusPx: 0f, Overgraze: 0.4f),
            new BiomeSpecies("pricklypoppy", 0.1f, 0f, 0.5f, RedianRadiusPx: 20f),
            new BiomeSpecies("indianblanket", 0.06f, 0f, 0.6f, RedianRadiusPx: 15f),
        },
    };

    /// <summary>
    /// Used by t10 and s06. Its shrub cover of 0.20 is over twice SouthPlains' 0.09, and shinnery's
    /// 1.2 leads the shrub list.
    /// </summary>
    public static readonly Biome SandCountry = new()
    {
        Name = "sand country", Tumbleweeds = 0.5f, Sward = 0.45f, TuftClump = 12f,
        ShrubCell = 4f, ShrubCover = 0.20f, RiparianShrubCover = 0.20f,
        GroundCell = 2f, GroundCover = 0.45f, RiparianGroundCover = 0.45f,
        PatchScale = 60f, Patchiness = 0.8f,
        Shrubs = new[]
        {
            new BiomeSpecies("shinnery", 1.2f, 0f, 0.45f, 30f, -0.7f, 0f, 0.55f),
            new BiomeSpecies("sandsage", 0.7f, 0f, 0.6f, RedianRadiusPx: 35f, Riparian: -0.3f),
            new BiomeSpecies("mesquite", 0.3f, 0f, 0.5f, 50f, 0f, 0f, 0.2f),
            new BiomeSpecies("soapweed", 0.45f, 0f, 0.7f, RedianRadiusPx: 30f, Clump: 3.5f),
            new BiomeSpecies("pricklypear", 0.12f, 0f, 0.9f, RedianRadiusPx: 25f),
        },
        Ground = new[]
        {
            new BiomeSpecies("grama", 0.7f, 0f, 0.8f, RedianRadiusPx: 20f),
            new BiomeSpecies("dropseed", 0.8f, 0f, 0.6f, RedianRadiusPx: 22f, Riparian: -0.3f),
            new BiomeSpecies("buffalograss", 0.25f, 0f, 0.5f, RedianRadiusPx: 25f),
            new BiomeSpecies("snakeweed", 0.15f, 0f, 0.7f, RedianRadiusPx: 18f, Overgraze: 0.6f),
            new BiomeSpecies("tumbleweed", 0.1f, 0f, 0.6f, RedianRadiusPx: 0f, Overgraze: 0.7f),
            new BiomeSpecies("indianblanket", 0.04f, 0f, 0.6f, RedianRadiusPx: 15f),
        },
    };

    /// <summary>
    /// Reached from t11 (with LowGround), t12, s03, m02, m07 to m09, and from Ground-family
    /// missions numbered 2, 3 or 5. Besides SaltFlat it is the only preset whose riparian covers
    /// differ from its plain ones (shrubs 0.26 to 0.65, ground 0.45 to 0.60) and that sets
    /// RiparianBand, here 3.5. It and SaltFlat are also the only presets that pass non-zero third
    /// arguments to BiomeSpecies instead of naming Riparian.
    /// </summary>
    public static readonly Biome Pecos = new()
    {
        Name = "pecos", Tumbleweeds = 0.4f, Sward = 0.3f, TuftClump = 12f,
        ShrubCell = 4f, ShrubCover = 0.26f, RiparianShrubCover = 0.65f,
        GroundCell = 2f, GroundCover = 0.45f, RiparianGroundCover = 0.60f,
        RiparianBand = 3.5f, PatchScale = 55f, Patchiness = 0.85f,
        Shrubs = new[]
        {
            new BiomeSpecies("creosote", 1.0f, -0.9f, 0.6f, RedianRadiusPx: 40f),
            new BiomeSpecies("saltbush", 0.35f, 0.2f, 0.5f, RedianRadiusPx: 30f),
            new BiomeSpecies("mesquite", 0.30f, 0.5f, 0.45f, RedianRadiusPx: 50f),
            new BiomeSpecies("cholla", 0.20f, -0.8f, 0.8f, RedianRadiusPx: 35f, Clump: 5f),
            new BiomeSpecies("pricklypear", 0.24f, -0.6f, 0.9f, RedianRadiusPx: 25f),
            new BiomeSpecies("soaptree", 0.10f, -0.9f, 0.5f, RedianRadiusPx: 60f, Clump: 3f),
            new BiomeSpecies("soapweed", 0.13f, -0.7f, 0.7f, RedianRadiusPx: 30f, Clump: 3.5f),
            // Riparian species: tamarisk and willow along the water.
            new BiomeSpecies("tamarisk", 1.2f, 1.0f, 0.4f, RedianRadiusPx: 25f),
            new BiomeSpecies("willow", 0.55f, 1.0f, 0.35f, RedianRadiusPx: 20f),
        },
        Ground = new[]
        {
            new BiomeSpecies("grama", 1.0f, -0.6f, 0.7f, RedianRadiusPx: 20f),
            new BiomeSpecies("tobosa", 0.6f, -0.2f, 0.5f, RedianRadiusPx: 25f),
            new BiomeSpecies("sacaton", 1.2f, 1.0f, 0.4f, RedianRadiusPx: 15f),
            new BiomeSpecies("tumbleweed", 0.1f, 0f, 0.6f),
            new BiomeSpecies("snakeweed", 0.3f, -0.7f, 0.7f, RedianRadiusPx: 18f),
        },
    };

    /// <summary>
    /// Used by t13 and t14. Tumbleweeds and TuftClump are not set, so they keep Biome's defaults.
    /// Some species name a positive Riparian and others a negative one, while the third argument
    /// stays 0 throughout.
    /// </summary>
    public static readonly Biome TransPecos = new()
    {
        Name = "trans-pecos", Sward = 0.25f, ShrubCell = 4f, ShrubCover = 0.26f,
        RiparianShrubCover = 0.26f, GroundCell = 2f, GroundCover = 0.42f,
        RiparianGroundCover = 0.42f, PatchScale = 55f, Patchiness = 0.85f,
        Shrubs = new[]
        {
            new BiomeSpecies("creosote", 1.0f, 0f, 0.6f, RedianRadiusPx: 40f, Riparian: -0.3f),
            new BiomeSpecies("ocotillo", 0.45f, 0f, 1.0f, RedianRadiusPx: 40f, Riparian: 0.5f),
            new BiomeSpecies("sotol", 0.40f, 0f, 1.0f, RedianRadiusPx: 30f, Riparian: 0.5f,
                Clump: 2.5f),
            new BiomeSpecies("torrey", 0.22f, 0f, 0.6f, RedianRadiusPx: 50f, Riparian: -0.1f,
                Clump: 3f),
            new BiomeSpecies("pricklypear", 0.20f, 0f, 0.9f, RedianRadiusPx: 25f),
            new BiomeSpecies("mesquite", 0.05f, 0f, 0.4f, RedianRadiusPx: 50f, Riparian: -0.6f),
        },
        Ground = new[]
        {
            new BiomeSpecies("tobosa", 0.7f, 0f, 0.5f, RedianRadiusPx: 25f, Riparian: -0.5f),
            new BiomeSpecies("chinograma", 0.8f, 0f, 0.8f, RedianRadiusPx: 20f),
            new BiomeSpecies("lechuguilla", 0.6f, 0f, 1.1f, 18f, 0.6f, 0f, 0.35f),
            new BiomeSpecies("candelilla", 0.2f, 0f, 1.0f, RedianRadiusPx: 15f, Riparian: 0.5f),
            new BiomeSpecies("snakeweed", 0.12f, 0f, 0.7f, RedianRadiusPx: 18f, Overgraze: 0.5f),
            new BiomeSpecies("tumbleweed", 0.06f, 0f, 0.6f, RedianRadiusPx: 0f, Overgraze: 0.7f),
        },
    };

    /// <summary>
    /// Used by t15 to t17 and m13. Its GroundCover of 0.7 is the highest of all presets, on the
    /// same finer 1.5 ground cell as SouthPlains.
    /// </summary>
    public static readonly Biome DavisMountains = new()
    {
        Name = "davis mountains", Sward = 0.85f, TuftClump = 10f,
        ShrubCell = 4f, ShrubCover = 0.20f, RiparianShrubCover = 0.20f,
        GroundCell = 1.5f, GroundCover = 0.7f, RiparianGroundCover = 0.7f,
        PatchScale = 65f, Patchiness = 0.75f,
        Shrubs = new[]
        {
            new BiomeSpecies("grayoak", 0.90f, 0f, 1.0f, 45f, 0.4f, 0f, 0.3f),
            new BiomeSpecies("sotol", 0.55f, 0f, 1.0f, RedianRadiusPx: 30f, Riparian: 0.25f,
                Clump: 2.5f),
            new BiomeSpecies("beargrass", 0.70f, 0f, 0.9f, RedianRadiusPx: 25f, Riparian: 0.1f),
            new BiomeSpecies("agave", 0.35f, 0f, 1.0f, RedianRadiusPx: 20f, Riparian: 0.4f,
                Clump: 3f),
            new BiomeSpecies("pricklypear", 0.25f, 0f, 0.9f, RedianRadiusPx: 25f),
            // Creosote on the dry low edges of the range, kept sparse.
            new BiomeSpecies("creosote", 0.12f, 0f, 0.3f, RedianRadiusPx: 40f, Riparian: -0.9f),
        },
        Ground = new[]
        {
            new BiomeSpecies("sideoats", 1.0f, 0f, 0.9f, RedianRadiusPx: 25f),
            new BiomeSpecies("grama", 0.9f, 0f, 0.8f, RedianRadiusPx: 20f),
            new BiomeSpecies("bluestem", 0.6f, 0f, 0.9f, RedianRadiusPx: 30f, Riparian: 0.2f),
            new BiomeSpecies("indianblanket", 0.03f, 0f, 0.6f, RedianRadiusPx: 15f),
            new BiomeSpecies("horsemint", 0.03f, 0f, 0.6f, RedianRadiusPx: 15f),
            new BiomeSpecies("snakeweed", 0.06f, 0f, 0.7f, RedianRadiusPx: 18f, Overgraze: 0.5f),
        },
    };

    /// <summary>
    /// Used only by t04. Its Patchiness of 1.0 is the highest of the presets and its PatchScale of
    /// 45 is among the smallest. Tumbleweeds, Sward and TuftClump keep Biome's defaults.
    /// </summary>
    public static readonly Biome Dream = new()
    {
        Name = "dream", ShrubCell = 4f, ShrubCover = 0.06f,
        RiparianShrubCover = 0.06f, GroundCell = 2f, GroundCover = 0.25f,
        RiparianGroundCover = 0.25f, PatchScale = 45f, Patchiness = 1.0f,
        Shrubs = new[]
        {
            new BiomeSpecies("ocotillo", 0.6f, 0f, 1.0f, RedianRadiusPx: 30f),
            new BiomeSpecies("soaptree", 0.5f, 0f, 0.6f, RedianRadiusPx: 40f, Clump: 3f),
            new BiomeSpecies("beargrass", 0.4f, 0f, 0.9f, RedianRadiusPx: 25f),
            new BiomeSpecies("agave", 0.4f, 0f, 1.0f, RedianRadiusPx: 25f,
                Clump: 3f),
            new BiomeSpecies("sotol", 0.3f, 0f, 1.0f, RedianRadiusPx: 30f,
                Clump: 2.5f),
        },
        Ground = new[]
        {
            new BiomeSpecies("indianblanket", 1.0f, 0f, 0.8f, 18f, 0f, 0f, 0.4f),
            new BiomeSpecies("horsemint", 0.6f, 0f, 0.8f, 18f, 0f, 0f, 0.3f),
            new BiomeSpecies("pricklypoppy", 0.4f, 0f, 0.8f, RedianRadiusPx: 20f),
            new BiomeSpecies("bluestem", 0.5f, 0f, 0.9f, RedianRadiusPx: 25f),
        },
    };

    /// <summary>
    /// Used only by m03. ShrubCover is 0 and Shrubs is an empty array rather than null, so the
    /// shrub layer gets zero cover and an empty species list, never a null one.
    /// </summary>
    public static readonly Biome Weeds = new()
    {
        // Roadside weeds: honestly weak vegetation.
        Name = "roadside weeds", Tumbleweeds = 0.9f, Sward = 0.15f,
        ShrubCell = 4f, ShrubCover = 0f, RiparianShrubCover = 0f,
        GroundCell = 2f, GroundCover = 0.22f, RiparianGroundCover = 0.22f,
        PatchScale = 50f, Patchiness = 0.9f, Shrubs = Array.Empty<BiomeSpecies>(),
        Ground = new[]
        {
            new BiomeSpecies("snakeweed", 1.0f, 0f, 0.8f, RedianRadiusPx: 18f),
            new BiomeSpecies("tumbleweed", 0.6f, 0f, 0.7f),
            new BiomeSpecies("grama", 0.8f, 0f, 0.8f, RedianRadiusPx: 20f),
        },
    };

    /// <summary>
    /// Used only by m04. All six shrub entries and the tumbleweed and pricklypoppy ground entries
    /// omit RedianRadiusPx, so they get BiomeSpecies' default for it rather than an explicit value.
    /// </summary>
    public static readonly Biome Suburb = new()
    {
        Name = "suburb", Tumbleweeds = 0.25f, Sward = 0.3f,
        ShrubCell = 4f, ShrubCover = 0.04f, RiparianShrubCover = 0.04f,
        GroundCell = 2f, GroundCover = 0.2f, RiparianGroundCover = 0.2f,
        PatchScale = 40f, Patchiness = 0.9f,
        Shrubs = new[]
        {
            new BiomeSpecies("soaptree", 0.3f, 0f, 0.5f, Clump: 3f),
            new BiomeSpecies("pricklypear", 0.4f, 0f, 0.8f),
            new BiomeSpecies("agave", 0.3f, 0f, 0.8f, Clump: 3f),
            new BiomeSpecies("sotol", 0.2f, 0f, 0.8f, Clump: 2.5f),
            new BiomeSpecies("beargrass", 0.2f, 0f, 0.8f),
            new BiomeSpecies("mesquite", 0.3f, 0f, 0.5f),
        },
        Ground = new[]
        {
            new BiomeSpecies("buffalograss", 0.6f, 0f, 0.6f, RedianRadiusPx: 20f),
            new BiomeSpecies("grama", 0.6f, 0f, 0.8f, RedianRadiusPx: 20f),
            new BiomeSpecies("snakeweed", 0.4f, 0f, 0.8f, RedianRadiusPx: 15f),
            new BiomeSpecies("tumbleweed", 0.3f, 0f, 0.7f),
            new BiomeSpecies("indianblanket", 0.15f, 0f, 0.7f, RedianRadiusPx: 15f),
            new BiomeSpecies("pricklypoppy", 0.05f, 0f, 0.7f),
        },
    };

    /// <summary>
    /// Used only by m10, with LowGround. Its riparian covers are 0 against 0.08 for shrubs and 0.2
    /// for ground, the reverse of Pecos, whose riparian covers are higher than its plain ones. Each
    /// layer has a single species.
    /// </summary>
    public static readonly Biome SaltFlat = new()
    {
        Name = "salt flat", ShrubCell = 4f, ShrubCover = 0.08f,
        RiparianShrubCover = 0f, GroundCell = 2f, GroundCover = 0.2f,
        RiparianGroundCover = 0f, RiparianBand = 1.5f, PatchScale = 50f, Patchiness = 0.9f,
        Shrubs = new[]
        {
            new BiomeSpecies("saltbush", 1.0f, -1.0f, 0.6f, RedianRadiusPx: 30f),
        },
        Ground = new[]
        {
            new BiomeSpecies("pickleweed", 1.0f, -0.4f, 0.6f, RedianRadiusPx: 20f),
        },
    };

    /// <summary>
    /// This preset is not in the mission table. For returns it only for other missions whose Ground
    /// family is db, dr or sd. None of its species set a non-zero third argument or a Riparian
    /// value.
    /// </summary>
    public static readonly Biome DesertMix = new()
    {
        Name = "desert mix", Tumbleweeds = 0.3f, Sward = 0.3f,
        ShrubCell = 4f, ShrubCover = 0.14f, RiparianShrubCover = 0.14f,
        GroundCell = 2f, GroundCover = 0.35f, RiparianGroundCover = 0.35f,
        PatchScale = 60f, Patchiness = 0.8f,
        Shrubs = new[]
        {
            new BiomeSpecies("creosote", 0.6f, 0f, 0.6f, RedianRadiusPx: 40f),
            new BiomeSpecies("mesquite", 0.5f, 0f, 0.5f, RedianRadiusPx: 50f),
            new BiomeSpecies("soapweed", 0.4f, 0f, 0.7f, RedianRadiusPx: 30f, Clump: 3.5f),
            new BiomeSpecies("sandsage", 0.3f, 0f, 0.6f, RedianRadiusPx: 35f),
            new BiomeSpecies("saltbush", 0.3f, 0f, 0.5f, RedianRadiusPx: 30f),
            new BiomeSpecies("pricklypear", 0.3f, 0f, 0.9f, RedianRadiusPx: 25f),
            new BiomeSpecies("cholla", 0.15f, 0f, 0.8f, RedianRadiusPx: 35f, Clump: 5f),
        },
        Ground = new[]
        {
            new BiomeSpecies("grama", 1.0f, 0f, 0.8f, RedianRadiusPx: 20f),
            new BiomeSpecies("tobosa", 0.4f, 0f, 0.5f, RedianRadiusPx: 25f),
            new BiomeSpecies("snakeweed", 0.2f, 0f, 0.7f, RedianRadiusPx: 18f, Overgraze: 0.5f),
            new BiomeSpecies("tumbleweed", 0.1f, 0f, 0.6f, RedianRadiusPx: 0f, Overgraze: 0.6f),
        },
    };

    /// <summary>
    /// Reached only through For's fallback for a gr Ground family on a mission outside both tables.
    /// Shrub cover is just 0.04 from two species, while ground cover is 0.6 with Sward at 0.85.
    /// </summary>
    public static readonly Biome Prairie = new()
    {
        Name = "prairie", Sward = 0.85f, TuftClump = 10f,
        ShrubCell = 4f, ShrubCover = 0.04f, RiparianShrubCover = 0.04f,
        GroundCell = 2f, GroundCover = 0.6f, RiparianGroundCover = 0.6f,
        PatchScale = 60f, Patchiness = 0.7f,
        Shrubs = new[]
        {
            new BiomeSpecies("soapweed", 0.5f, 0f, 0.7f, RedianRadiusPx: 30f, Clump: 3.5f),
            new BiomeSpecies("sandsage", 0.5f, 0f, 0.6f, RedianRadiusPx: 35f),
        },
        Ground = new[]
        {
            new BiomeSpecies("bluestem", 0.8f, 0f, 0.9f, RedianRadiusPx: 30f),
            new BiomeSpecies("sideoats", 0.8f, 0f, 0.9f, RedianRadiusPx: 25f),
            new BiomeSpecies("grama", 0.6f, 0f, 0.8f, RedianRadiusPx: 20f),
            new BiomeSpecies("buffalograss", 0.5f, 0f, 0.5f, RedianRadiusPx: 25f),
            new BiomeSpecies("indianblanket", 0.10f, 0f, 0.7f, RedianRadiusPx: 15f),
            new BiomeSpecies("horsemint", 0.10f, 0f, 0.7f, RedianRadiusPx: 15f),
            new BiomeSpecies("pricklypoppy", 0.04f, 0f, 0.6f, RedianRadiusPx: 20f),
        },
    };

    /// <summary>Every curated biome, in one place. Order is irrelevant.</summary>
    public static readonly Biome[] Every =
    {
        SouthPlains, SouthPlainsWeedy, SandCountry, Pecos, TransPecos,
        DavisMountains, Dream, Weeds, Suburb, SaltFlat, DesertMix, Prairie,
    };

    /// <summary>Mission code (case-insensitive) → region. The list is
    /// kept here rather than scattered.</summary>
    private static readonly Dictionary<string, VegRegion> ByMission =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // South Plains.
            ["t01"] = new(SouthPlains), ["t02"] = new(SouthPlains),
            ["t03"] = new(SouthPlains), ["t05"] = new(SouthPlains),
            ["t06"] = new(SouthPlains), ["t07"] = new(SouthPlains),
            ["t08"] = new(SouthPlains), ["t09"] = new(SouthPlains),
            ["s01"] = new(SouthPlains), ["s02"] = new(SouthPlains),
            ["s04"] = new(SouthPlains), ["s05"] = new(SouthPlains), ["s07"] = new(SouthPlains),
            // Sand country.
            ["t10"] = new(SandCountry), ["s06"] = new(SandCountry),
            // Pecos country.
            ["t11"] = new(Pecos, LowGround: true), ["t12"] = new(Pecos),
            ["s03"] = new(Pecos),
            // TransPecos.
            ["t13"] = new(TransPecos), ["t14"] = new(TransPecos),
            // Davis Mountains.
            ["t15"] = new(DavisMountains), ["t16"] = new(DavisMountains), ["t17"] = new(DavisMountains),
            ["t04"] = new(Dream),
            // South plains at half strength.
            ["a01"] = new(SouthPlains, Density: 0.5f),
            // Special scenarios.
            ["m02"] = new(Pecos), ["m03"] = new(Weeds), ["m04"] = new(Suburb),
            ["m06"] = new(SouthPlainsWeedy), ["m07"] = new(Pecos), ["m08"] = new(Pecos),
            ["m09"] = new(Pecos), ["m10"] = new(SaltFlat, LowGround: true),
            ["m13"] = new(DavisMountains),
        };

    /// <summary>Missions whose region follows their Ground file.</summary>
    private static readonly HashSet<string> ByFamily = new(StringComparer.OrdinalIgnoreCase)
    { "m01", "m05", "m11", "m12" };

    /// <summary>The two-letter kind at characters 5–6 of a Ground file's name
    /// without extension, lower-cased, or <c>null</c>.</summary>
    public static string? FamilyKind(string? ground)
    {
        // A null Ground has no family. For then finds a region only if the mission is in the fixed
        // table.
        if (ground is null) return null;
        // Trim comes first so surrounding spaces don't stay in the stem or extension.
        // GetFileNameWithoutExtension then drops any directory and the last extension:
        // "maps\ab03cDR.lvl" becomes "ab03cDR".
        string stem = Path.GetFileNameWithoutExtension(ground.Trim());
        // Stems shorter than seven characters can't hold index 6, so they give null. For example,
        // "ab03cDR" gives "dr". Lower-casing lets For compare families against lower-case literals
        // whatever the file's case.
        return stem.Length >= 7 ? stem.Substring(5, 2).ToLowerInvariant() : null;
    }

    /// <summary>The number at characters 2–3 of a Ground file's name,
    /// <c>-1</c> when absent.</summary>
    private static int FamilyNumber(string? ground)
    {
        // A null Ground becomes an empty stem, so the length check below rejects it and the result
        // is -1.
        string stem = ground is null ? "" : Path.GetFileNameWithoutExtension(ground.Trim());
        // Uses the same seven-character minimum as FamilyKind, so a name yields a number only when
        // it also yields a kind. The two characters at index 2 are parsed: "ab03cDR" gives 3, and
        // letters there give -1.
        return stem.Length >= 7 && int.TryParse(stem.AsSpan(2, 2), out int number) ? number : -1;
    }

    /// <summary>The region for a mission and Ground (null = a mission this
    /// series has not covered; the preview says so). The Ground is optional
    /// detail used when the mission alone does not decide the region.</summary>
    public static VegRegion? For(string mission, string? ground = null)
    {
        // The fixed table comes first. A listed mission always gets its stored VegRegion, whatever
        // the Ground, and the same instance is returned on every call. A null mission makes the
        // Dictionary lookup throw ArgumentNullException.
        if (ByMission.TryGetValue(mission, out var region)) return region;
        // This is null when the Ground is null or its stem is under seven characters. Then neither
        // family test below matches.
        string? family = FamilyKind(ground);
        // db, dr and sd are the desert families. The general fallback below tests the same three.
        bool desert = family is "db" or "dr" or "sd";
        // For m01, m05, m11 and m12 the family decides the region. A desert family picks Pecos for
        // Ground numbers 2, 3 and 5 and SouthPlains for any other number, -1 included. A
        // non-desert family, gr included, gives null rather than Prairie. For example, m05 with
        // "ab03cDR" gives Pecos, and with "ab07cSD" gives SouthPlains.
        if (ByFamily.Contains(mission))
            return desert
                ? new VegRegion(FamilyNumber(ground) is 2 or 3 or 5 ? Pecos : SouthPlains)
                : null;
        // Any other mission, by its Ground family (custom levels):
        if (family is "db" or "dr" or "sd") return new VegRegion(DesertMix);
        // Reached only for missions outside both tables whose family is not desert. The fallback
        // regions are built fresh on each call and set only the biome.
        if (family is "gr") return new VegRegion(Prairie);
        // Any other family, or a Ground too short or absent to read, yields null, the not-covered
        // case described above.
        return null;
    }
}
