using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CyteRel.Native
{
    /// <summary>
    /// The studio's pictorial marks, keyed by name, each drawn on a 100 x 100 canvas
    /// as flat layers in a primary and an accent brush.
    /// </summary>
    internal static class LogoEmblems
    {
        // Every coordinate sits inside the native canvas (x 0..100, y 0..100).
        private static readonly Dictionary<string, Layer[]> Designs = new Dictionary<string, Layer[]>(StringComparer.Ordinal)
        {
            // a bold tooth outline with an accent notch
            { "ivoire", new[] {
                Fill("M51,20 C39,15 29,13 21,20 C12,28 15,42 21,53 C26,63 25,77 33,86 C39,92 44,81 47,66 C49,56 53,55 56,67 C60,85 66,93 72,80 C76,71 75,60 81,47 C88,33 84,20 74,16 C66,13 59,18 51,20 Z"),
                Fill("M24,29 C31,19 40,21 50,24 C55,26 60,26 65,23 C61,31 54,34 45,30 C37,26 30,25 24,29 Z", true) } },

            // a tooth drawn in one stroke, a spark at its corner
            { "eclat", new[] {
                Line("M58,20 C53,22 50,23 46,20 C35,14 24,15 19,23 C12,33 18,44 22,55 C25,62 24,76 31,84 C35,90 39,83 43,69 C47,53 51,52 55,67 C60,84 63,89 68,80 C72,71 71,63 76,54 C79,48 81,44 81,40", 5.4),
                Fill("M76,7 Q78,21 92,24 Q79,27 76,41 Q73,27 61,24 Q73,21 76,7 Z", true),
                Dot(90, 13, 2.5, true) } },

            // two nested arches over a dot
            { "arche", new[] {
                Fill("M12,82 L12,49 C12,26 28,11 50,11 C72,11 88,26 88,49 L88,82 L77,82 L77,49 C77,32 65,22 50,22 C35,22 23,32 23,49 L23,82 Z"),
                Fill("M31,82 L31,50 C31,37 39,30 50,30 C61,30 69,37 69,50 L69,82 L60,82 L60,50 C60,43 56,39 50,39 C44,39 40,43 40,50 L40,82 Z", true),
                Dot(50, 75, 5) } },

            // a cut gem: crown table, girdle and two pavilion facets, each a prism
            { "facette", new[] {
                Fill("M8,34 L25,14 L47,19 L39,34 Z"),
                Fill("M46,34 L54,19 L75,14 L92,34 Z", true),
                Fill("M9,39 L38,39 L36,83 Z", true),
                Fill("M44,39 L62,39 L50,61 L39,84 Z"),
                Fill("M68,39 L91,39 L65,84 L55,62 Z") } },

            // a double bookmark ribbon: two folded tails over a folded body
            { "ruban", new[] {
                Fill("M14,36 C12,19 27,11 41,16 C53,20 56,31 66,31 C73,31 77,27 80,23 C80,34 73,43 62,43 C44,43 41,26 29,26 C21,26 17,30 14,36 Z", true),
                Fill("M14,39 C18,31 24,29 30,30 C28,46 36,68 48,79 C39,76 30,70 24,60 C19,52 15,45 14,39 Z"),
                Fill("M39,72 C49,72 56,61 61,51 C67,39 78,35 82,23 C88,33 84,44 75,56 C64,72 58,88 47,85 C42,83 39,78 39,72 Z") } },

            // a broad leaf with its vein, a stalk curling beneath
            { "feuille", new[] {
                Fill("M51,72 C51,48 59,16 90,12 C94,42 78,61 55,67 C65,54 74,41 77,30 C65,43 55,59 51,72 Z", true),
                Fill("M49,75 C37,77 16,68 11,42 C10,35 11,27 12,22 C35,24 51,41 51,63 C44,52 35,42 25,37 C34,47 45,62 49,75 Z"),
                Line("M49,86 C49,77 51,69 55,61", 4.5) } },

            // a lotus: three petals closing over a horizon that floats below them
            { "lotus", new[] {
                Fill("M50,10 C36,25 32,39 37,52 C40,62 47,67 50,70 C57,63 64,55 65,43 C66,32 59,19 50,10 Z", true),
                Fill("M9,35 C22,36 33,43 38,54 C42,63 44,68 49,74 C34,76 21,69 15,59 C11,52 9,43 9,35 Z"),
                Fill("M91,35 C78,36 67,43 62,54 C58,63 56,68 51,74 C66,76 79,69 85,59 C89,52 91,43 91,35 Z"),
                Line("M25,78 C38,87 62,87 75,78", 4.5, true) } },

            // a budding branch: a tapering stem, one leaf and a flower on each side
            { "olivier", new[] {
                Line("M23,87 C37,72 57,47 74,15", 4.5),
                Fill("M66,38 C61,24 70,12 85,10 C84,23 78,33 66,38 Z", true),
                Fill("M56,51 C45,45 41,29 47,17 C60,25 62,38 56,51 Z"),
                Fill("M53,58 C59,45 73,40 88,43 C81,56 69,62 53,58 Z", true),
                Fill("M43,68 C30,62 25,50 29,36 C41,40 47,54 43,68 Z"),
                Fill("M34,77 C45,65 59,64 71,69 C62,80 48,83 34,77 Z", true) } },

            // a corolla of six petals alternating primary and sage
            { "corolle", Corolla() },

            // a pearl nestling in its oyster shell
            { "perle", new[] {
                Fill("M10,48 C13,40 20,36 27,37 C27,28 34,23 43,25 C47,17 57,17 62,24 C73,22 79,28 79,36 C87,36 92,42 91,50 C84,44 75,42 66,43 C55,43 48,48 40,50 C29,53 19,52 10,48 Z", true),
                Dot(53, 56, 10),
                Fill("M9,54 C23,62 36,59 42,57 C46,76 67,71 68,53 C74,51 81,51 91,55 C85,71 68,82 50,83 C31,83 15,74 9,54 Z") } },

            // a rising sun above a horizon line
            { "horizon", new[] {
                Fill("M22,53 C22,36 34,23 50,23 C66,23 78,36 78,53 L67,53 C67,42 60,34 50,34 C40,34 33,42 33,53 Z", true),
                Line("M50,11 L50,16 M26,18 L29,23 M74,18 L71,23", 4.5, true),
                Fill("M8,53 C22,53 30,57 42,61 C55,65 70,65 92,54 C77,70 60,74 45,71 C31,68 17,60 8,59 Z"),
                Fill("M26,73 C44,81 62,82 78,74 C68,86 47,90 32,81 Z", true) } },

            // orbits circling a planet -- and its moon
            { "orbite", new[] {
                Line("M45,18 C31,17 19,27 17,42 C15,54 22,66 33,73 M58,80 C73,81 84,69 85,55 C86,46 83,37 77,31", 5),
                Line("M16,68 C13,59 28,40 48,28 C64,18 79,15 84,20 M85,32 C82,44 68,60 51,71 C32,83 18,84 15,78", 5, true),
                Dot(50, 49, 8), Dot(88, 22, 5.5, true) } },

            // three rolling, staggered waves
            { "onde", new[] {
                Fill("M8,43 C21,42 27,24 43,23 C61,21 70,38 90,32 C79,46 64,45 50,37 C35,29 28,38 20,42 C15,45 11,45 8,45 Z"),
                Fill("M8,58 C23,55 29,39 45,40 C60,40 72,56 92,46 C82,62 65,65 50,55 C37,46 29,52 21,58 C15,62 11,62 8,60 Z", true),
                Fill("M12,74 C26,69 33,56 46,58 C62,60 70,72 90,63 C79,78 65,81 50,72 C36,64 29,69 22,73 C18,75 15,75 12,75 Z") } },

            // a crescent with a star and a small dot
            { "halo", new[] {
                Fill("M68,16 C49,7 26,14 16,32 C4,54 16,79 39,86 C55,91 71,85 82,70 C67,76 50,73 39,62 C24,45 33,21 51,17 C57,15 62,15 68,16 Z"),
                Fill("M67,28 Q69,41 82,44 Q70,46 67,59 Q65,46 52,44 Q65,41 67,28 Z", true),
                Dot(83, 26, 3.5, true) } },

            // a constellation: four stars joined by their lines
            { "constellation", new[] {
                Line("M16,61 L36,26 L65,54 L85,32 M36,26 L47,79 L65,54", 4),
                Dot(16, 61, 7), Dot(36, 26, 9, true), Dot(47, 79, 6, true), Dot(65, 54, 8),
                Fill("M85,18 Q87,29 96,32 Q87,34 85,45 Q82,35 73,32 Q82,29 85,18 Z", true) } },

            // a heraldic shield with a tooth inside
            { "ecusson", new[] {
                Fill("F0 M50,9 C59,17 71,21 85,22 L85,43 C85,63 72,80 50,91 C28,80 15,63 15,43 L15,22 C29,21 41,17 50,9 Z M50,21 C42,26 34,29 25,30 L25,43 C25,58 34,71 50,80 C66,71 75,58 75,43 L75,30 C66,29 58,26 50,21 Z"),
                Fill("M50,37 C44,33 36,34 34,40 C32,46 36,51 38,57 C40,66 43,69 46,61 C48,55 48,51 50,51 C53,51 53,57 55,62 C58,68 61,65 63,55 C64,50 68,46 66,40 C64,34 56,33 50,37 Z", true) } },

            // two columns of rounded blocks, an accent curve between them
            { "arcade", new[] {
                Fill("M14,19 Q19,15 22,21 L27,36 Q28,40 23,42 L15,44 Q11,44 10,40 L8,28 Q7,22 14,19 Z"),
                Fill("M15,49 L24,46 Q28,45 30,49 L35,59 Q37,63 33,66 L26,71 Q23,72 20,69 L13,55 Q11,51 15,49 Z", true),
                Fill("M30,74 L37,68 Q40,66 43,68 L47,71 L47,86 Q38,87 31,82 Q26,78 30,74 Z"),
                Fill("M86,19 Q81,15 78,21 L73,36 Q72,40 77,42 L85,44 Q89,44 90,40 L92,28 Q93,22 86,19 Z"),
                Fill("M85,49 L76,46 Q72,45 70,49 L65,59 Q63,63 67,66 L74,71 Q77,72 80,69 L87,55 Q89,51 85,49 Z", true),
                Fill("M70,74 L63,68 Q60,66 57,68 L53,71 L53,86 Q62,87 69,82 Q74,78 70,74 Z"),
                Line("M31,24 C33,42 40,52 50,55 C60,52 67,42 69,24", 4.5, true) } },

            // a chain link of two interlocking strokes
            { "lien", new[] {
                Line("M43,41 L56,28 C64,19 76,18 83,25 C91,33 89,45 81,53 L66,68 C57,77 46,76 39,69", 10),
                Line("M57,59 L44,72 C36,81 24,82 17,75 C9,67 11,55 19,47 L34,32 C43,23 54,24 61,31", 10, true)} },

            // a fingerprint of nested arcs
            { "empreinte", new[] {
                Line("M12,55 C11,31 25,16 46,13 C67,11 86,25 88,46", 5),
                Line("M16,72 C21,66 21,59 21,51 C20,33 34,22 50,22 C68,22 80,35 80,53 C80,60 81,64 86,68", 5, true),
                Line("M24,81 C30,72 31,64 31,52 C31,39 39,31 50,31 C62,31 71,41 71,53 C71,63 73,70 78,75", 5),
                Line("M34,86 C41,74 41,64 41,52 C41,44 45,41 50,41 C56,41 61,46 61,53 C61,65 63,74 69,81", 5, true),
                Line("M46,87 C51,72 51,60 51,51 M57,79 L60,86", 5) } },

            // geometric blooms: a ring of eight petals with a diamond pupil
            { "mosaique", Mosaic() },

            // a tooth beneath a rising sun and its rays
            { "dent-soleil", new[] {
                Fill("M32,35 A18,18 0 0 1 68,35 C59,35 54,39 50,40 C45,38 40,35 32,35 Z", true),
                Line("M50,6 V11 M31,11 L34,16 M69,11 L66,16 M17,24 L23,26 M83,24 L77,26", 4, true),
                Fill("M49,47 C36,41 23,37 18,46 C12,55 23,67 25,75 C28,87 30,93 35,92 C41,91 42,70 48,67 C53,64 54,74 57,84 C60,96 67,94 71,82 C74,70 84,59 83,50 C82,39 73,38 62,42 C56,44 53,47 49,47 Z") } },

            // a tooth drawn in one stroke with a smile across it
            { "dent-sourire", new[] {
                Line("M50,20 C37,14 23,13 18,25 C12,39 22,52 25,63 C28,73 26,82 33,86 C41,90 42,74 46,63 C50,51 54,57 58,74 C61,90 68,91 73,76 C76,65 76,58 82,45 C90,27 81,12 67,15 C61,16 57,20 52,21 L42,24", 5.4),
                Fill("M28,34 Q49,53 72,33 C65,53 42,61 28,39 Q26,35 28,34 Z", true) } },

            // a filled tooth crowned by a five-point star
            { "dent-etoile-sommet", new[] {
                Fill("M39,36 L50,30.5 L61,36 C72,28 84,30 85,43 C86,54 78,62 75,72 C72,83 72,93 65,93 C59,93 58,80 54,71 C52,66 49,65 47,71 C43,80 43,93 36,93 C29,93 28,83 25,73 C22,62 14,54 15,43 C16,30 28,28 39,36 Z"),
                Fill("M50,3 L55.6,15.4 L69,17 L59,26 L61.8,39.3 L50,32.8 L38.2,39.3 L41,26 L31,17 L44.4,15.4 Z", true) } },

            // a tooth with a star set into its upper corner
            { "dent-etoile", new[] {
                Fill("M51,25 C37,18 20,19 17,33 C13,45 22,57 25,67 C28,81 29,92 35,91 C42,90 44,68 49,61 C54,55 55,69 59,81 C62,93 69,94 74,79 C77,69 76,62 82,50 L66,54 L65,40 L52,32 L62,26 L61,22 Z"),
                Fill("M77,5 L82,19 L97,20 L85,30 L89,44 L76,36 L64,44 L67,30 L56,21 L71,19 Z", true) } },

            // a faceted tooth with bright cut planes and a small sparkle
            { "dent-bijou", new[] {
                Fill("M12,29 L22,16 L35,13 L49,21 L63,13 L74,15 L86,28 L85,41 L76,60 L71,80 L64,89 L59,84 L52,64 L49,60 L45,67 L38,85 L32,89 L27,84 L21,61 L15,48 L11,38 Z"),
                Fill("M14,31 L23,19 L34,16 L45,22 L36,34 Z", true),
                Fill("M40,36 L49,23 L61,37 L49,51 Z", true),
                Fill("M15,39 L35,38 L31,78 L24,59 Z", true),
                Fill("M66,40 L82,32 L79,47 L72,61 L65,83 L61,67 Z", true),
                Fill("M88,5 L91,12 L98,15 L91,18 L88,26 L85,18 L78,15 L85,12 Z", true) } },

            // a tooth outline holding a heart
            { "dent-coeur", new[] {
                Line("M50,25 C39,9 17,13 15,31 C13,45 23,57 26,69 C28,80 28,89 34,89 C42,90 42,74 46,63 C50,53 53,57 56,69 C60,88 64,94 70,82 C76,69 74,61 82,47 C93,26 83,14 71,14 C63,14 56,19 50,25 Z", 5),
                Fill("M50,47 C46,44 36,39 36,33 C36,27 42,25 46,28 L50,32 L54,28 C60,24 65,29 64,34 C63,40 56,44 50,47 Z", true) } },

            // a tooth held above an open hand
            { "dent-main", new[] {
                Fill("M49,15 C41,10 31,9 28,17 C24,25 30,34 33,41 C35,47 35,54 39,54 C43,54 44,42 48,38 Q51,34 53,42 C56,53 58,58 62,51 C65,46 64,41 69,32 C75,20 72,11 63,11 C57,11 54,16 49,15 Z", true),
                Fill("M8,72 L24,57 Q31,50 41,52 L59,60 Q70,64 63,68 Q59,70 53,68 L42,64 Q39,63 40,66 L54,73 Q63,77 70,70 L83,53 Q89,45 93,49 Q97,52 92,59 L77,81 Q74,85 66,87 L46,90 Q38,91 32,86 L27,83 L21,90 Z"),
                Fill("M68,61 L76,49 Q81,42 85,45 L73,62 Q71,66 69,66 Q71,64 68,61 Z") } },

            // a smile with the lines between the teeth and two sparkles
            { "sourire-lumineux", new[] {
                Fill("M9,42 Q41,65 81,44 Q71,70 49,76 Q28,75 14,55 Z M20,52 Q46,70 71,54 Q46,88 20,52 Z"),
                Line("M31,58 L33,64 M46,62 V70 M60,59 L58,66", 3),
                Fill("M77,16 Q80,30 94,33 Q80,36 77,50 Q74,36 61,33 Q74,30 77,16 Z", true),
                Fill("M54,23 Q56,30 62,31 Q56,33 54,40 Q53,33 46,31 Q53,30 54,23 Z", true) } },

            // a smile with braces: an archwire and three brackets
            { "sourire-appareil", new[] {
                Line("M9,35 C29,22 71,22 91,35 C84,57 71,73 51,74 C31,75 17,59 9,35 Z", 4.5),
                Line("M29,32 Q27,43 34,61 M49,29 V69 M69,32 Q72,44 65,61", 3.4),
                Line("M13,41 Q49,64 87,41", 5, true),
                Fill("M20,38 L32,42 L29,54 L17,49 Z M44,46 H56 V58 H44 Z M68,42 L80,38 L83,49 L71,54 Z", true) } },

            // a clear aligner tray with marks along its edge
            { "sourire-aligneur", new[] {
                Line("M20,19 C12,18 11,26 12,36 C14,58 26,80 48,84 C68,88 87,65 89,37 C90,27 88,19 82,18 C76,17 72,21 71,32 C69,52 62,64 51,66 C40,66 33,51 30,33 C29,24 26,19 20,19 Z", 5.2),
                Line("M19,30 L23,39 M25,50 L30,58 M36,68 L42,73 M57,73 L64,69 M72,59 L77,51 M79,39 L82,30", 5.5, true) } },

            // a crown over a threaded implant screw
            { "dent-implant", new[] {
                Fill("M23,33 C17,23 20,15 30,13 C39,11 44,17 49,17 C55,17 62,10 71,12 C81,14 82,23 79,30 L71,46 Q67,50 62,49 L38,49 Q32,49 29,45 Z"),
                Fill("M36,54 H65 L62,75 Q56,88 50,92 Q44,89 40,78 Z", true),
                Line("M35,62 L65,56 M37,71 L63,66 M41,79 L60,75", 4.7) } },

            // a crown cap seated on a tooth
            { "dent-couronne", new[] {
                Fill("M18,28 C16,16 24,11 32,12 C41,12 46,17 51,17 C57,17 63,10 72,12 C82,13 86,21 82,31 L77,42 Q75,46 70,46 C55,43 43,43 30,46 Q24,47 22,42 Z", true),
                Fill("M27,59 Q29,52 34,52 H66 Q73,52 75,59 L73,66 Q70,84 65,90 C61,95 58,85 55,73 Q51,59 47,69 C42,84 39,96 34,89 C30,82 29,72 27,65 Z"),
                Line("M35,36 Q46,32 52,34", 3.5) } },

            // a dental mirror with a tooth in its glass
            { "dent-miroir", new[] {
                Line("M38,61 L16,86", 11),
                Line("M62,12 C78,12 89,25 88,40 C87,56 75,67 59,66 C43,65 32,54 33,38 C34,23 47,12 62,12 Z", 6),
                Fill("M60,29 C54,25 47,25 45,31 C43,36 47,41 49,47 C51,54 53,58 56,52 L60,43 Q62,39 64,45 C66,52 69,59 72,50 C73,44 77,39 77,33 C78,27 72,25 68,26 Q63,29 60,29 Z", true) } },

            // a toothbrush with its bristles beneath a tooth outline
            { "dent-brosse", new[] {
                Line("M66,17 C57,12 49,12 45,18 C40,26 46,36 48,42 C49,49 51,56 55,55 C59,55 60,43 63,39 Q66,36 68,43 C70,51 73,59 77,51 C80,45 79,40 83,33 C90,20 83,11 75,13 Z", 4.2),
                Fill("M12,75 Q9,68 17,65 L65,55 Q75,53 83,49 L87,58 Q89,61 85,63 L68,69 L20,80 Q14,81 12,75 Z"),
                Line("M71,52 L69,46 M77,50 L75,43 M83,47 L81,41", 3.5, true) } },

            // floss drawn down between two teeth
            { "dent-fil", new[] {
                Fill("M25,39 C16,33 8,34 8,44 C8,52 13,58 14,66 C16,81 19,86 22,78 L25,66 Q28,58 30,67 C33,80 36,85 39,75 C41,66 40,61 44,54 C50,39 43,32 35,35 Z"),
                Fill("M69,40 C60,34 52,34 52,44 C51,51 57,58 58,66 C60,81 63,85 66,78 L69,66 Q72,58 75,67 C78,81 81,86 84,74 C87,66 86,60 90,52 C95,41 90,32 81,35 Z"),
                Line("M9,23 C27,12 46,16 47,37 L48,52 C48,24 70,15 90,23", 4.5, true) } },

            // family care: two figures around a tooth and a child
            { "dent-famille", new[] {
                Dot(20, 20, 8), Dot(80, 20, 8),
                Fill("M23,33 C13,29 6,37 7,48 C8,65 16,80 37,89 C33,83 30,78 30,72 C19,63 18,49 19,43 Q23,53 32,57 Q35,58 36,56 Q36,53 32,50 C27,45 28,37 23,33 Z"),
                Fill("M77,33 C87,29 94,37 93,48 C92,65 84,80 63,89 C67,83 70,78 70,72 C81,63 82,49 81,43 Q77,53 68,57 Q65,58 64,56 Q64,53 68,50 C73,45 72,37 77,33 Z"),
                Fill("M49,24 C42,20 34,20 32,26 C29,33 35,40 37,46 C39,53 38,59 42,59 C46,59 46,49 49,45 Q51,42 53,48 C56,58 58,62 61,54 C63,49 62,46 66,39 C71,30 70,22 63,21 C56,19 53,25 49,24 Z", true),
                Dot(50, 69, 6.5),
                Fill("M34,74 Q42,79 50,79 Q58,79 66,74 Q63,85 57,88 L56,93 H44 L43,88 Q37,84 34,74 Z") } },

            // care ribbon around a folded tooth
            { "dent-ruban", new[] {
                Fill("M36,16 C46,21 53,23 61,17 C77,6 92,15 88,32 C86,41 79,50 76,59 L70,79 Q66,91 61,89 L64,72 C66,58 66,53 71,44 C78,32 84,22 75,22 C68,21 59,33 47,30 L34,24 Z", true),
                Fill("M62,17 C52,32 41,31 32,25 C25,21 20,24 21,31 C21,38 28,47 31,57 L35,74 Q36,82 41,77 L37,85 Q31,94 27,83 C23,71 24,59 19,50 C9,34 8,23 17,16 C24,10 32,12 41,17 Q52,23 62,17 Z"),
                Fill("M29,85 Q34,88 37,76 L42,58 Q45,46 51,46 Q57,46 61,56 L65,70 L62,84 Q58,81 55,70 L51,58 Q49,56 48,61 L43,79 Q38,94 31,89 Z", true),
                Fill("M51,46 Q59,48 64,63 L67,73 L71,74 L68,84 Q64,94 60,87 L55,71 Q60,80 62,76 L58,61 Q55,50 51,46 Z") } },

            // a smile: an upper lip band over a broad lower curve
            { "sourire-soie", new[] {
                Fill("M7,34 C19,42 26,41 35,39 C42,37 45,39 50,41 C55,39 60,36 67,38 C76,40 82,39 93,29 C86,43 73,47 60,48 C47,50 34,49 23,45 C17,42 12,38 7,34 Z", true),
                Fill("M7,34 C19,49 34,59 52,58 C70,58 84,46 93,29 C87,51 75,69 56,73 C36,77 19,62 7,34 Z") } },

            // a capital D with a tooth cut out of it, an accent bar at its spine
            { "email-monogramme", new[] {
                Fill("F0 M15,13 H46 C73,13 91,27 91,49 C91,72 73,87 46,87 H15 V81 H22 V19 H15 Z M53,32 C46,28 37,27 35,34 C32,41 38,48 39,56 C40,63 41,69 45,69 C49,69 50,59 53,55 Q56,50 58,57 C60,64 61,70 65,67 C69,64 68,57 72,49 C78,37 75,28 67,28 C61,28 57,33 53,32 Z"),
                Fill("M12,24 H17 V75 H12 Z", true) } },

            // two interlaced bows, primary and accent
            { "email-entrelacs", new[] {
                Fill("M14,42 C7,26 13,13 27,12 C39,11 45,18 54,18 C60,18 65,14 70,11 C66,19 58,25 49,25 C39,25 34,17 26,19 C18,21 18,30 23,42 Z"),
                Fill("M48,17 C60,18 65,7 76,10 C88,12 94,26 85,42 H77 C83,30 85,21 77,17 C71,14 63,23 57,23 Z", true),
                Fill("M18,55 H26 C30,64 29,77 34,80 C38,82 39,71 43,63 Q46,57 50,56 C44,65 46,75 40,85 C36,92 30,92 26,85 C21,75 23,66 18,55 Z"),
                Fill("M50,56 C57,54 60,63 63,73 Q66,85 69,78 C72,69 71,61 76,55 H83 C77,64 79,77 72,86 C66,94 60,89 57,80 C54,71 55,64 50,60 Z", true) } },

            // a cameo oval with a tooth cut out of it, two accent arcs around it
            { "email-camee", new[] {
                Fill("F0 M50,6 C69,6 83,23 83,48 C83,73 69,93 50,93 C31,93 17,74 17,50 C17,26 31,6 50,6 Z M49,33 C41,27 35,28 33,35 C31,42 37,49 39,56 C40,64 40,72 44,72 C48,72 48,62 51,57 Q55,51 56,60 C57,67 59,70 62,66 C65,61 63,55 67,46 C72,36 69,27 62,28 C57,28 54,34 49,33 Z"),
                Line("M25,47 C26,27 37,15 50,14 C60,14 68,21 73,31", 2.8, true),
                Line("M75,52 C73,68 64,82 51,85 C43,87 36,84 31,80", 2.8, true) } },

            // a folded paper shape with two accent folds
            { "email-origami", new[] {
                Fill("M7,28 L26,13 L50,24 L82,10 L93,23 L76,48 L69,74 L60,89 L52,53 L70,29 L40,44 Z"),
                Fill("M7,28 L40,44 L49,60 L35,86 L32,65 L20,50 Z", true),
                Fill("M43,39 L77,18 L66,29 Z", true) } }
        };

        /// <summary>
        /// One painted layer of an emblem: a shape, which of the two brushes paints it, and whether
        /// it is filled or stroked.
        /// </summary>
        private sealed class Layer
        {
            internal readonly Geometry Geometry;
            internal readonly bool Accent;
            /// <summary>
            /// Zero means the shape is filled. Any other value is the pen width, in canvas units,
            /// for an outline with no fill.
            /// </summary>
            internal readonly double Stroke;

            internal Layer(Geometry geometry, bool accent, double stroke = 0)
            {
                // These geometries live in the static table and are shared by every drawing ever
                // returned. Freezing makes them read-only, so no caller can alter a shape through
                // one of them.
                geometry.Freeze();
                Geometry = geometry; Accent = accent; Stroke = stroke;
            }
        }

        /// <summary>
        /// Every path in Designs is parsed during type initialisation. One malformed string makes
        /// Geometry.Parse throw there, and the class then fails on every use, not just for that
        /// emblem. In the path syntax a leading "F0" selects the even-odd rule, which is how an
        /// inner subpath cuts a hole, such as the tooth in "ecusson".
        /// </summary>
        private static Layer Fill(string path, bool accent = false)
        {
            return new Layer(Geometry.Parse(path), accent);
        }

        private static Layer Line(string path, double width, bool accent = false)
        {
            return new Layer(Geometry.Parse(path), accent, width);
        }

        /// <summary>
        /// A circle of the given radius centred on (x, y), always filled. For example, Dot(50, 75,
        /// 5) spans x 45..55 and y 70..80.
        /// </summary>
        private static Layer Dot(double x, double y, double radius, bool accent = false)
        {
            return new Layer(new EllipseGeometry(new Point(x, y), radius, radius), accent);
        }

        /// <summary>
        /// The turn is about the canvas centre (50, 50), in degrees. With the y axis pointing down,
        /// positive angles turn clockwise on screen.
        /// </summary>
        private static Layer Rotated(string path, int degrees, bool accent)
        {
            // Clone gives a modifiable copy whatever the parsed geometry's frozen state, because
            // setting Transform on a frozen geometry would throw. The Layer constructor then
            // freezes the copy, transform included.
            var geometry = Geometry.Parse(path).Clone();
            geometry.Transform = new RotateTransform(degrees, 50, 50);
            return new Layer(geometry, accent);
        }

        private static Layer[] Corolla()
        {
            // Six petals plus one centre dot, which takes the last slot so it paints over the
            // petals.
            var layers = new Layer[7];
            for (int index = 0; index < 6; index++)
            {
                // Steps of 60 degrees give 0, 60 … 300, a full turn with no overlap. Odd indices
                // take the accent, so the colours alternate primary, accent, primary and so on.
                layers[index] = Rotated("M46,47 C38,38 34,23 40,14 C45,7 55,8 59,15 C64,25 57,39 50,46 Q48,48 46,47 Z", index * 60, index % 2 == 1);
            }
            // The petal's inner end points, such as (46,47) and (50,46), lie within 5 units of the
            // centre, so this dot covers the spot where the six petals meet.
            layers[6] = Dot(50, 50, 5);
            return layers;
        }

        private static Layer[] Mosaic()
        {
            // Eight petals plus the diamond pupil, which is drawn last and so on top.
            var layers = new Layer[9];
            for (int index = 0; index < 8; index++)
            {
                // Steps of 45 degrees give 0 … 315. Odd indices take the accent, so the ring
                // alternates colours.
                layers[index] = Rotated("M50,7 L61,19 L51,43 L41,31 Z", index * 45, index % 2 == 1);
            }
            // The diamond's corners sit 6 units from the centre, just inside the petals' inner
            // tips at about 7 units. After the first point the path's coordinates continue the L
            // command.
            layers[8] = Fill("M50,44 L56,50 50,56 44,50 Z");
            return layers;
        }

        /// <summary>The emblem as a native vector field: primary wash, sage cut-ins.</summary>
        internal static DrawingGroup Draw(string key, Brush primary, Brush accent)
        {
            // Smile designs are checked first, so a key they recognise is never looked up in
            // Designs, even if Designs has an entry of the same name.
            if (LogoSmileDesigns.Recognizes(key))
            {
                return LogoSmileDesigns.Draw(key, primary, accent);
            }
            // Both clinician keys share one drawing, and the final flag only says whether the
            // female figure was asked for.
            if (key == LogoArtwork.Dentist.Key || key == LogoArtwork.FemaleDentist.Key)
            {
                return LogoClinicians.Offering(primary, accent, key == LogoArtwork.FemaleDentist.Key);
            }
            Layer[] layers;
            // Dictionary.TryGetValue throws on a null key, so null is tested first and gets the
            // fallback. The lookup is ordinal and case-sensitive, so "Ivoire" also falls back.
            if (key == null || !Designs.TryGetValue(key, out layers))
            {
                // Any key not found above, null included, gets the tooth outline rather than an
                // empty drawing.
                layers = Designs["ivoire"];
            }
            var group = new DrawingGroup();
            // The content is committed to the group only when the context is closed at the end of
            // the using block, so the group must be returned after it.
            using (var context = group.Open())
            {
                // a full-canvas transparent rectangle keeps the drawing's bounds
                // at the whole 100 x 100 canvas
                context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 100, 100));
                // Layers are painted in array order, each over the ones before it. In "perle" the
                // dot comes between the two shell halves, so the lower half covers the pearl's
                // bottom edge.
                foreach (var layer in layers)
                {
                    var brush = layer.Accent ? accent : primary;
                    // Zero is the marker for a filled layer. Fill and Dot always store it, so a
                    // Line given width 0 would be filled instead of stroked.
                    if (layer.Stroke == 0)
                    {
                        context.DrawGeometry(brush, null, layer.Geometry);
                    }
                    else
                    {
                        // The pen is centred on the path, so the stroke reaches half its width
                        // beyond it. The width 10 links in "lien" spread 5 units either side.
                        // Round caps and joins keep open ends and sharp bends from squaring off.
                        var pen = new Pen(brush, layer.Stroke)
                        {
                            StartLineCap = PenLineCap.Round,
                            EndLineCap = PenLineCap.Round,
                            LineJoin = PenLineJoin.Round
                        };
                        context.DrawGeometry(null, pen, layer.Geometry);
                    }
                }
            }
            return group;
        }
    }
}
