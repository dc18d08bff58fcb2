/*
 * Builds logo pictures from a fixed catalogue of models and stores a finished logo as a PNG data
 * URI that can be read back into the same settings. Emblem and Preview send recognised keys to
 * LogoLetterDesigns or LogoWordmarks. Other keys get a LogoEmblems drawing on a backdrop chosen by
 * luminance, and Preview adds name and subtitle lettering laid out by composition and text
 * direction. Encode writes a pipe-separated record (model key, colours, base64 text) into a PNG
 * tEXt chunk and renders at shrinking sizes until the URI fits MaxDataLength. TryRead undoes this
 * and accepts only SavedModels keys and text that passes the same ValidText check.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteRel.Native {
static class LogoArtwork {
    internal static readonly LogoModel Dentist = new LogoModel("dentiste-offrande","Dentiste","#285955","#AD704B",
        "Segoe UI", LogoComposition.Horizontal, FontWeights.SemiBold, false, true);
    /// <summary>
    /// Copies Dentist's name, colours, font, composition and weight under another key. Static
    /// initialisers run in textual order, so this field must stay below Dentist or it would read a
    /// null reference.
    /// </summary>
    internal static readonly LogoModel FemaleDentist = new LogoModel("dentiste-offrande-femme",Dentist.Name,
        Dentist.Primary, Dentist.Accent, Dentist.Font, Dentist.Composition, Dentist.Weight,false,true);
    /// <summary>
    /// The catalogue of offered models, with Dentist last. It relies on Dentist being set already,
    /// and SavedModels below concatenates it, so it must stay between them.
    /// </summary>
    internal static readonly LogoModel[] Models = new[] {
      new LogoModel("dent-ruban","Dent ruban","#75445B","#C98B8D",
                    "Georgia", LogoComposition.Trailing, FontWeights.Regular, true,false),
      new LogoModel("dent-main","Main et dent","#24595F","#C18C69",
                    "Segoe UI", LogoComposition.Horizontal,FontWeights.SemiBold, false,false),
      new LogoModel("dent-famille","Dent en famille","#35625B","#CC9568",
                    "Segoe UI", LogoComposition.Horizontal,FontWeights.SemiBold, false,false),
      new LogoModel("dent-bijou","Dent diamant","#314E72","#5DA5AA",
                    "Trebuchet MS", LogoComposition.Divided, FontWeights.Bold,   false,false),
      new LogoModel("eclat","Éclat","#713D58","#C88843",
                    "Cambria", LogoComposition.Crest,   FontWeights.SemiBold, false,false),
      new LogoModel("ivoire","Ivoire","#184F52","#C09962",
                    "Georgia", LogoComposition.Horizontal,FontWeights.Regular, false,false),
      new LogoModel("dent-soleil","Dent soleil","#315F67","#D38E39",
                    "Palatino Linotype", LogoComposition.Stacked, FontWeights.Regular, false,false),
      new LogoModel("dent-sourire-fond","Dent sourire","#295975","#D98E77",
                    "Segoe UI", LogoComposition.Horizontal,FontWeights.SemiBold,false,true),
      new LogoModel("dent-etoile-sommet","Dent étoilée","#493D70","#C89645",
                    "Georgia", LogoComposition.Crest,   FontWeights.Regular,  false,true),
      new LogoModel("dent-coeur","Dent cœur","#86435B","#CC8292",
                    "Georgia", LogoComposition.Trailing,FontWeights.Regular, true,false),
      new LogoModel("sourire-soie","Sourire de soie","#793D53","#C88883",
                    "Palatino Linotype", LogoComposition.Horizontal,FontWeights.Regular, true,true),
      new LogoModel("type-bicolore","Bicolore","#213E56","#187468",
                    "Segoe UI", LogoComposition.Horizontal,FontWeights.SemiBold, false,false),
      new LogoModel("email-entrelacs","Dent traversée","#325C5C","#80A49E",
                    "Georgia", LogoComposition.Horizontal,FontWeights.Regular,  false,false),
      new LogoModel("email-camee","Camée","#614858","#B39172",
                    "Georgia", LogoComposition.Stacked, FontWeights.Regular, false,true),
      new LogoModel("email-origami","Origami","#40587A","#71A8AD",
                    "Trebuchet MS", LogoComposition.Divided, FontWeights.Bold,   false,true),
      new LogoModel("type-ligature","Ligature","#63334A","#BC8288",
                    "Palatino Linotype", LogoComposition.Horizontal,FontWeights.Regular, true,false),
      new LogoModel("dents-complices-sourires","Dents complices","#394570","#AB6381",
                    "Cambria", LogoComposition.Horizontal,FontWeights.Regular, false,true),
      new LogoModel("type-virgule-duo","Virgule","#714350","#AC7148",
                    "Georgia", LogoComposition.Horizontal,FontWeights.Regular, true,false),
      new LogoModel("type-rythme-dent","Rythme","#2A5D59","#CC8B61",
                    "Trebuchet MS", LogoComposition.Horizontal,FontWeights.Bold, false,false),
      Dentist
    };
    /// <summary>
    /// Every string Encode returns starts with this, and TryRead rejects anything else before
    /// decoding. It is 22 characters long, which counts toward MaxDataLength.
    /// </summary>
    private const string DataPrefix="data:image/png;base64,";
    /// <summary>
    /// Names the PNG tEXt keyword under which the metadata record is written and later queried.
    /// </summary>
    private const string MetadataQuery="/tEXt/{str=CyteRelLogo}";
    /// <summary>
    /// Caps the whole data string, prefix included. Encode keeps shrinking until it fits, and
    /// TryRead refuses longer input outright.
    /// </summary>
    private const int MaxDataLength=60000;
    /// <summary>
    /// The keys Encode and TryRead accept: all of Models plus extra models that are not offered
    /// there. Some share a display name and colours with a Models entry under a different key, for
    /// example "dents-complices" and "dents-complices-sourires". No key appears twice, so
    /// Array.Find in TryRead cannot pick the wrong entry.
    /// </summary>
    private static readonly LogoModel[] SavedModels = Models.Concat(new[] {
      new LogoModel("dents-complices","Dents complices","#394570","#AB6381",
                    "Cambria", LogoComposition.Horizontal,FontWeights.Regular,false,true),
      FemaleDentist,
      new LogoModel("dent-sourire","Dent sourire","#295975","#D98E77",
                    "Segoe UI", LogoComposition.Horizontal,FontWeights.SemiBold,false,false),
      new LogoModel("type-orbite","Orbite","#394570","#AB6381",
                    "Cambria", LogoComposition.Horizontal,FontWeights.Regular, false,false),
      new LogoModel("type-virgule","Virgule","#714350","#AC7148",
                    "Georgia", LogoComposition.Horizontal,FontWeights.Regular, true,false),
      new LogoModel("type-empreinte","Empreinte","#285955","#AD704B",
                    "Segoe UI", LogoComposition.Horizontal,FontWeights.SemiBold,false,false),
      new LogoModel("dent-etoile","Dent étoilée","#493D70","#C89645",
                    "Georgia", LogoComposition.Crest,   FontWeights.Regular,  false,false),
      new LogoModel("email-monogramme","Monogramme","#2E4850","#A78656",
                    "Cambria", LogoComposition.Divided, FontWeights.Bold,   false,true),
      new LogoModel("type-portique","Portique","#294B55","#B19463",
                    "Cambria", LogoComposition.Horizontal,FontWeights.Bold, false,false),
      new LogoModel("type-cartouche","Cartouche","#3D4264","#9998B8",
                    "Segoe UI", LogoComposition.Horizontal,FontWeights.SemiBold,false,false),
      new LogoModel("type-rythme","Rythme","#2A5D59","#CC8B61",
                    "Trebuchet MS", LogoComposition.Horizontal,FontWeights.Bold, false,false),
      new LogoModel("type-edition","Édition","#4E4139","#AB8F6A",
                    "Georgia", LogoComposition.Horizontal,FontWeights.Regular,  false,false),
      new LogoModel("sourire-lumineux","Sourire lumineux","#3D507C","#E0A54C",
                    "Cambria", LogoComposition.Stacked,   FontWeights.SemiBold,false,false),
      new LogoModel("sourire-appareil","Bagues dentaires","#285876","#849EBB",
                    "Trebuchet MS", LogoComposition.Divided, FontWeights.SemiBold,false,false),
      new LogoModel("sourire-aligneur","Aligneur","#245B68","#63B6B2",
                    "Segoe UI", LogoComposition.Trailing,FontWeights.SemiBold,false,false),
      new LogoModel("arcade","Arcade","#4C6355","#B08863",
                    "Cambria", LogoComposition.Horizontal,FontWeights.Bold, false,false),
      new LogoModel("dent-implant","Implant","#3E536A","#88A1AC",
                    "Trebuchet MS", LogoComposition.Stacked, FontWeights.Bold,false,false),
      new LogoModel("dent-couronne","Couronne","#664B57","#B89558",
                    "Georgia", LogoComposition.Crest,   FontWeights.Bold,  false,false),
      new LogoModel("dent-miroir","Miroir dentaire","#405975","#7FA6AC",
                    "Cambria", LogoComposition.Horizontal,FontWeights.Regular,false,false),
      new LogoModel("dent-brosse","Brosse à dents","#37686B","#CA8654",
                    "Segoe UI", LogoComposition.Trailing,FontWeights.SemiBold,false,false),
      new LogoModel("dent-fil","Fil dentaire","#4F4971","#9A8BB0",
                    "Palatino Linotype", LogoComposition.Divided, FontWeights.Regular,false,false),
      new LogoModel("ecusson","Écusson","#683F47","#B59867",
                    "Georgia", LogoComposition.Crest,   FontWeights.Bold,  false,false),
      new LogoModel("arche","Arche","#2E4867","#699EA6",
                    "Segoe UI", LogoComposition.Divided, FontWeights.SemiBold,false,false),
      new LogoModel("facette","Facette","#38456D","#569FAD",
                    "Trebuchet MS", LogoComposition.Horizontal,FontWeights.Bold, false,false),
      new LogoModel("ruban","Ruban","#774651","#C48479",
                    "Georgia", LogoComposition.Trailing,FontWeights.Regular, true,false),
      new LogoModel("feuille","Feuille","#365847","#94A96F",
                    "Palatino Linotype", LogoComposition.Horizontal,FontWeights.Regular, false,false),
      new LogoModel("lotus","Lotus","#75516A","#BF8691",
                    "Georgia", LogoComposition.Stacked, FontWeights.Regular, false,false),
      new LogoModel("olivier","Olivier","#43583E","#AA905B",
                    "Cambria", LogoComposition.Divided, FontWeights.Regular, false,false),
      new LogoModel("corolle","Corolle","#934F3F","#DCA474",
                    "Palatino Linotype", LogoComposition.Crest, FontWeights.Regular,true,false),
      new LogoModel("perle","Perle","#455577","#AA90AF",
                    "Georgia", LogoComposition.Trailing,FontWeights.Regular, false,false),
      new LogoModel("horizon","Horizon","#2D5965","#CA895A",
                    "Trebuchet MS", LogoComposition.Stacked, FontWeights.Bold, false,false),
      new LogoModel("orbite","Orbite","#404778","#9786BC",
                    "Segoe UI", LogoComposition.Horizontal,FontWeights.SemiBold, false,false),
      new LogoModel("onde","Onde","#286775","#66A8A1",
                    "Segoe UI", LogoComposition.Trailing,FontWeights.Light,  false,false),
      new LogoModel("halo","Halo","#76583C","#C7A764",
                    "Palatino Linotype", LogoComposition.Stacked, FontWeights.Regular, false,false),
      new LogoModel("constellation","Constellation","#343D63","#8794C9",
                    "Cambria", LogoComposition.Divided, FontWeights.Regular, false,false),
      new LogoModel("lien","Lien","#844C3E","#C9916A",
                    "Segoe UI", LogoComposition.Trailing,FontWeights.SemiBold,false,false),
      new LogoModel("empreinte","Empreinte","#284F57","#70958E",
                    "Palatino Linotype", LogoComposition.Divided, FontWeights.Regular,true,false),
      new LogoModel("mosaique","Mosaïque","#4F4A72","#9E8DB4",
                    "Trebuchet MS", LogoComposition.Stacked,FontWeights.Regular,false,false)
    }).ToArray();
    /// <summary>
    /// No byte-order mark, and invalid bytes throw instead of becoming replacement characters.
    /// DecoderFallbackException derives from ArgumentException, so TryRead's inner catch turns
    /// malformed text into a false result.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// A light primary colour (relative luminance above 0.22) gets a near-black backdrop, otherwise
    /// white. For #285955 the luminance is about 0.092, so the backdrop is white.
    /// </summary>
    internal static Brush Backdrop(Color primary) {
      return Luminance(primary) > 0.22 ? new SolidColorBrush(Color.FromRgb(18,24,31)) : Brushes.White;
    }
    /// <summary>
    /// Inverts the sRGB transfer curve: values up to 0.04045 are linear, brighter ones follow the
    /// 2.4 power segment. For example, 89 becomes 0.349 normalised and about 0.113 linear.
    /// </summary>
    private static double Linear(byte value) {
      double normalized = value / 255.0;
      return normalized <= 0.04045 ? normalized / 12.92
                                   : Math.Pow((normalized+0.055)/1.055, 2.4);
    }
    /// <summary>
    /// Standard relative luminance: the linearised channels weighted 0.2126, 0.7152 and 0.0722,
    /// giving a value from 0 for black to 1 for white.
    /// </summary>
    private static double Luminance(Color color) {
      return 0.2126*Linear(color.R)+0.7152*Linear(color.G)
             +0.0722*Linear(color.B);
    }
    /// <summary>
    /// True when Preview hands the key to LogoLetterDesigns or LogoWordmarks. Emblem does not route
    /// "email-entrelacs" to LogoWordmarks, so that key has a lettered preview but a LogoEmblems
    /// emblem.
    /// </summary>
    internal static bool UsesLetteredPreview(string key) {
      return key=="email-entrelacs" || key=="type-rythme-dent" || LogoWordmarks.IsWordmark(key)
             || LogoLetterDesigns.Recognizes(key);
    }
    /// <summary>
    /// Returns a frozen 100 by 100 image. The name parameter only matters for the letter-design and
    /// wordmark paths.
    /// </summary>
    internal static DrawingImage Emblem(LogoModel model, Color primary, Color accent,
                                        string name=null) {
      if (LogoLetterDesigns.Recognizes(model.Key)) {
        return LogoLetterDesigns.Mark(model, name, primary, accent);
      }
      if (model.Key=="type-rythme-dent" || LogoWordmarks.IsWordmark(model.Key)) {
        return LogoWordmarks.Mark(model, name, primary, accent);
      }
      var drawing = new DrawingGroup();
      // The context must be disposed before the group is wrapped, which the using block ensures.
      // The backdrop is drawn first so the emblem sits on top of it.
      using (DrawingContext draw = drawing.Open()) {
        draw.DrawRoundedRectangle(Backdrop(primary), null,
                                  new Rect(0,0,100,100), 12, 12);
        draw.DrawDrawing(LogoEmblems.Draw(model.Key,
                                          new SolidColorBrush(primary),
                                          new SolidColorBrush(accent)));
      }
      // Freezing makes the image immutable, so it can be shared or used from another thread.
      var image=new DrawingImage(drawing); image.Freeze(); return image;
    }
    internal static DrawingImage Preview(LogoModel model, string name, string subtitle,
                                         Color primary, Color accent) {
      // Null text becomes empty, so the later Length checks and Lettering calls never see null.
      name=(name??"").Trim(); subtitle=(subtitle??"").Trim();
      if (LogoLetterDesigns.Recognizes(model.Key)) {
        return LogoLetterDesigns.Preview(model, name, subtitle, primary, accent);
      }
      if (UsesLetteredPreview(model.Key)) {
        return LogoWordmarks.Preview(model, name, subtitle, primary, accent);
      }
      var primaryBrush=new SolidColorBrush(primary);
      var accentBrush=new SolidColorBrush(accent);
      Brush backdrop=Backdrop(primary);
      bool vertical=model.Composition==LogoComposition.Stacked
                    || model.Composition==LogoComposition.Crest;
      // Direction follows the name, or the subtitle when the name is empty. Within that text, the
      // first letter decides.
      bool rightToLeft=Direction(name.Length>0 ? name : subtitle)==FlowDirection.RightToLeft;
      var typeface=new Typeface(new FontFamily(model.Font), model.Style,
                                model.Weight, FontStretches.Normal);
      // The name is drawn at 34 units and fitted into 304 by 57 when stacked, or 248 by 57
      // otherwise. The subtitle is drawn at 15 units in 286 or 248 by 31. Lettering is centred
      // only in vertical compositions.
      DrawingGroup nameLine=Lettering(name, typeface, 34, vertical ? 304 : 248, 57,
                                      primaryBrush, vertical, model.PreserveText);
      DrawingGroup subtitleLine=Lettering(subtitle, new Typeface("Segoe UI"), 15,
                                          vertical ? 286 : 248, 31,
                                          primaryBrush, vertical, model.PreserveText);
      // An empty drawing's bounds are Rect.Empty, whose width and height are negative infinity. An
      // empty line must therefore count as zero, or every size below would turn infinite.
      double nameHeight=nameLine.Bounds.IsEmpty ? 0 : nameLine.Bounds.Height;
      double subtitleHeight=subtitleLine.Bounds.IsEmpty ? 0 : subtitleLine.Bounds.Height;
      double textRegion=Math.Max(nameLine.Bounds.IsEmpty ? 0 : nameLine.Bounds.Width,
                                 subtitleLine.Bounds.IsEmpty ? 0 : subtitleLine.Bounds.Width);
      double lineGap=nameHeight>0 && subtitleHeight>0 ? 6 : 0;
      double emblemSize=vertical ? 53 : 72;
      // A missing text removes the gap entirely. Divided compositions get a wider gap to make room
      // for the divider line.
      double emblemGap=textRegion==0 ? 0
                      : vertical ? 8
                      : model.Composition==LogoComposition.Divided ? 29 : 14;
      // Margins are 12 on each side and 10 top and bottom. Example, horizontal: name 200 by 40,
      // subtitle 150 by 18, so textRegion is 200 and lineGap is 6. Width is 24+72+14+200=310 and
      // height is 20+max(72,64)=92.
      double width=24+(vertical ? Math.Max(emblemSize,textRegion)
                                : emblemSize+emblemGap+textRegion);
      double height=20+(vertical ? emblemSize+emblemGap+nameHeight+lineGap+subtitleHeight
                                 : Math.Max(emblemSize,nameHeight+lineGap+subtitleHeight));
      // Equality and inequality share one precedence level and evaluate left to right, so this
      // compares (not Trailing) with rightToLeft. The flag is true when the emblem goes to the
      // right edge: Trailing in left-to-right text, or any other horizontal composition in
      // right-to-left text.
      bool emblemFirst=model.Composition!=LogoComposition.Trailing
                       == rightToLeft;
      double emblemX=vertical ? (width-emblemSize)/2
                     : emblemFirst ? width-12-emblemSize : 12;
      // Horizontal layouts centre the emblem vertically. In the example above, emblemY is
      // (92-72)/2=10.
      double emblemY=vertical ? 10 : (height-emblemSize)/2;
      double textX=vertical||emblemFirst ? 12 : 12+emblemSize+emblemGap;
      // Stacked text starts under the emblem, while horizontal text is centred as a block. In the
      // example, textY is (92-64)/2=14.
      double textY=vertical ? 10+emblemSize+emblemGap
                 : (height-(nameHeight+lineGap+subtitleHeight))/2;
      var drawing=new DrawingGroup();
      using (DrawingContext draw=drawing.Open()) {
        draw.DrawRoundedRectangle(backdrop, null, new Rect(0,0,width,height), 7, 7);
        // Scales the emblem's 100-unit design to emblemSize and moves it into place. Pop is needed
        // so the divider, wings and text are not drawn with this transform.
        draw.PushTransform(new MatrixTransform(emblemSize/100, 0, 0,
                                               emblemSize/100, emblemX, emblemY));
        draw.DrawDrawing(LogoEmblems.Draw(model.Key, primaryBrush, accentBrush));
        draw.Pop();
        if (model.Composition==LogoComposition.Divided && textRegion>0) {
          // Puts the divider halfway across the gap on the text side. Example: emblemX 12, size
          // 72, gap 29 gives x=98.5, spanning the middle half of the height.
          double dividerX=emblemFirst ? emblemX-emblemGap/2
                         : emblemX+emblemSize+emblemGap/2;
          draw.DrawLine(new Pen(accentBrush,1.5), new Point(dividerX,height*.25),
                        new Point(dividerX,height*.75));
        }
        // Wings appear only when the text is wider than the emblem plus 38. With the stacked
        // 53-unit emblem, textRegion 100 gives wings of (47/2)-10=13.5, and textRegion 200 hits
        // the cap of 44. Each wing starts 6 units from the emblem.
        if (model.Composition==LogoComposition.Crest
            && textRegion>emblemSize+38) {
          double centerY=emblemY+emblemSize/2;
          var line=new Pen(accentBrush,1.5);
          double wing=Math.Min(44,(textRegion-emblemSize)/2-10);
          draw.DrawLine(line, new Point(emblemX-wing-6,centerY),
                        new Point(emblemX-6,centerY));
          draw.DrawLine(line, new Point(emblemX+emblemSize+6,centerY),
                        new Point(emblemX+emblemSize+6+wing,centerY));
        }
        // Vertical lines share the inner width so centring works. Horizontal lines share the text
        // region, so the shorter line aligns right in right-to-left text.
        double lineWidth=vertical ? width-24 : textRegion;
        PlaceLine(draw,nameLine,textX,textY,lineWidth,vertical,rightToLeft);
        PlaceLine(draw,subtitleLine,textX,
                  textY+nameHeight+lineGap,lineWidth,
                  vertical,rightToLeft);
      }
      var image=new DrawingImage(drawing);
      image.Freeze();
      return image;
    }
    /// <summary>
    /// The first letter decides the direction. The ranges cover the Hebrew, Arabic and neighbouring
    /// right-to-left blocks plus the Hebrew and Arabic presentation forms. Text without letters, or
    /// empty text, is left-to-right.
    /// </summary>
    internal static FlowDirection Direction(string text) {
      foreach (char character in text) {
        if (!char.IsLetter(character)) continue;
        bool rightToLeft=(character>='\u0590' && character<='\u08FF')
                         || (character>='\uFB1D' && character<='\uFDFF')
                         || (character>='\uFE70' && character<='\uFEFC');
        return rightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
      }
      return FlowDirection.LeftToRight;
    }
    /// <summary>
    /// Returns the text scaled down, never up, to fit maxWidth by maxHeight, and shifted so its ink
    /// starts at the origin. The style callback runs before the wrap check, so changes it makes to
    /// width are counted.
    /// </summary>
    internal static DrawingGroup Lettering(string text, Typeface font, double fontSize,
                                           double maxWidth, double maxHeight,
                                           Brush ink, bool centered,
                                           bool preserveText=false,
                                           Action<FormattedText> style=null) {
      var group=new DrawingGroup();
      // An empty group has empty bounds, which callers read as zero size. Text must not be null.
      if (text.Length==0) return group;
      FlowDirection direction=Direction(text);
      var formatted=new FormattedText(text, CultureInfo.CurrentUICulture, direction,
                                      font, fontSize, ink, 1);
      if (style!=null) style(formatted);
      if (preserveText) formatted.Trimming=TextTrimming.None;
      // Wraps only when the text is more than 35% too wide. With maxWidth 248 the limit is 334.8.
      // A width of 500 wraps at max(248, 250+34)=284, roughly two lines. A width of 300 stays on
      // one line and is scaled by about 0.83.
      if (formatted.Width>maxWidth*1.35) {
        formatted.MaxTextWidth=Math.Max(maxWidth,formatted.Width/2+fontSize);
        formatted.TextAlignment=centered ? TextAlignment.Center
                                : direction==FlowDirection.RightToLeft ? TextAlignment.Right
                                : TextAlignment.Left;
      }
      using (DrawingContext draw=group.Open())
        draw.DrawText(formatted, new Point());
      // Ink bounds rarely start at 0,0. The transform scales by fit and subtracts the scaled
      // offset so the top-left of the ink lands at the origin.
      Rect ink2=group.Bounds;
      if (!ink2.IsEmpty && ink2.Width>0 && ink2.Height>0) {
        double fit=Math.Min(1, Math.Min(maxWidth/ink2.Width,
                                        maxHeight/ink2.Height));
        group.Transform=new MatrixTransform(fit, 0, 0, fit,
                                            -ink2.X*fit, -ink2.Y*fit);
      }
      return group;
    }
    /// <summary>
    /// Assumes Lettering has already moved the line's ink to the origin, so x,y is its top-left
    /// corner. Spare width centres the line, right-aligns it in right-to-left text, or is left
    /// unused.
    /// </summary>
    internal static void PlaceLine(DrawingContext draw, Drawing line, double x, double y,
                                   double width, bool centered, bool rtl) {
      Rect bounds=line.Bounds;
      if (bounds.IsEmpty) return;
      double excess=width-line.Bounds.Width;
      draw.PushTransform(new TranslateTransform(x
          + (centered ? excess/2 : rtl ? excess : 0), y));
      draw.DrawDrawing(line);
      draw.Pop();
    }
    /// <summary>
    /// The name must be non-blank, at most 90 characters and free of control characters. The
    /// subtitle may be empty but not null and is capped at 100. Both are base64 encoded in the
    /// record, so a pipe in the text cannot break the split.
    /// </summary>
    private static bool ValidText(string name, string subtitle) {
      return !string.IsNullOrWhiteSpace(name) && name.Length<=90
             && !name.Any(char.IsControl)
             && subtitle!=null && subtitle.Length<=100
             && !subtitle.Any(char.IsControl);
    }
    /// <summary>
    /// Produces six uppercase hex digits, RRGGBB, and drops alpha. Colour 40,89,85 gives "285955".
    /// </summary>
    private static string Hex(Color color) { return color.R.ToString("X2")
        +color.G.ToString("X2")+color.B.ToString("X2"); }
    /// <summary>
    /// Accepts exactly six hex digits in either case, with no sign or prefix. Each byte cast keeps
    /// the low eight bits of the shifted value: "285955" becomes 0x285955, giving R=0x28, G=0x59,
    /// B=0x55.
    /// </summary>
    private static bool TryColor(string hex, out Color color) {
      color=default(Color);
      int value;
      if (hex.Length!=6 || !int.TryParse(hex, NumberStyles.AllowHexSpecifier,
            CultureInfo.InvariantCulture, out value)) return false;
      color=Color.FromRgb((byte)(value>>16),(byte)(value>>8),(byte)value);
      return true;
    }
    internal static string Encode(DrawingImage drawing, LogoModel model, string name,
                                  string subtitle, Color primary, Color accent) {
      // Checks the same limits TryRead enforces, so a logo that encodes successfully also passes
      // the text and key checks on reading.
      if (drawing==null || !SavedModels.Contains(model) || !ValidText(name,subtitle))
        throw new InvalidOperationException("Vérifiez le nom et le texte du logo.");
      // Field order matters: version, key, primary, accent, name, subtitle. TryRead indexes the
      // split record by these positions.
      string metadata=string.Join("|",new[]{"1", model.Key, Hex(primary), Hex(accent),
        Convert.ToBase64String(Utf8.GetBytes(name)),
        Convert.ToBase64String(Utf8.GetBytes(subtitle))});
      var meta=new BitmapMetadata("png"); meta.SetQuery(MetadataQuery, metadata);
      // Tries 840, 630, 472, 354, 265, 198, 148, 111 and 83 pixels on the longer side. Integer
      // three-quarter steps stop once the size drops to 62, which is below 64.
      for (int size=840; size>=64; size=size*3/4) {
        // Scales so the longer side equals size. Math.Max keeps each dimension at least 1 pixel
        // for very thin drawings.
        double scale=size/Math.Max(drawing.Width, drawing.Height);
        int width=Math.Max(1,(int)Math.Ceiling(drawing.Width*scale));
        int height=Math.Max(1,(int)Math.Ceiling(drawing.Height*scale));
        DrawingVisual visual=new DrawingVisual(); DrawingContext draw=visual.RenderOpen();
        try { draw.DrawImage(drawing, new Rect(0,0,drawing.Width*scale,drawing.Height*scale)); }
        finally { draw.Close(); }
        // At 96 DPI one device-independent unit is one pixel, so the rect above fills the bitmap.
        RenderTargetBitmap bitmap=new RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32);
        bitmap.Render(visual);
        PngBitmapEncoder encoder=new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap, null, meta, null));
        using (MemoryStream stream=new MemoryStream()) { encoder.Save(stream);
          // Predicts the base64 length as 4*ceil(n/3) before converting. Example: a 44,000-byte
          // PNG gives 58,668 characters plus the 22-character prefix, 58,690 in total, which fits
          // under 60,000.
          if (DataPrefix.Length + 4L * ((stream.Length + 2) / 3) <= MaxDataLength)
            return DataPrefix + Convert.ToBase64String(stream.ToArray()); }
      }
      // Reached only when even the 83-pixel rendering is too large.
      throw new InvalidOperationException("Le logo dépasse la taille disponible. Essayez un texte plus court.");
    }
    internal static bool TryRead(string data, out LogoModel model, out string name,
                                 out string subtitle, out Color primary, out Color accent) {
      // Outputs are reset first, so every false return leaves them null or default.
      model=null; name=null; subtitle=null; primary=default(Color); accent=default(Color);
      // The cheap string checks come before any base64 or image decoding.
      if (string.IsNullOrEmpty(data) || data.Length>MaxDataLength ||
          !data.StartsWith(DataPrefix, StringComparison.Ordinal)) return false;
      // Decoder, stream and metadata failures, including a PNG with no frames
      // (ArgumentOutOfRangeException is an ArgumentException), all end as false instead of
      // throwing.
      try {
        byte[] bytes=Convert.FromBase64String(data.Substring(DataPrefix.Length));
        using (MemoryStream stream=new MemoryStream(bytes)) {
          PngBitmapDecoder decoder=new PngBitmapDecoder(stream,
              BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
          BitmapFrame frame=decoder.Frames[0];
          // These limits accept anything Encode produces, whose largest side is about 840 pixels.
          if (frame.PixelWidth>1024 || frame.PixelHeight>1024 ||
              !(frame.Metadata is BitmapMetadata)) return false;
          BitmapMetadata meta=(BitmapMetadata)frame.Metadata;
          string metadata=meta.GetQuery(MetadataQuery) as string;
          // Caps the record before splitting. Maximum-length text encodes to well under this.
          if (metadata==null || metadata.Length>1500) return false;
          string[] parts=metadata.Split('|');
          // Requires exactly six fields and version "1". Anything else is rejected, not partly
          // read.
          if (parts.Length!=6 || parts[0]!="1") return false;
          // Gives null for a key not in SavedModels, which is rejected just below.
          LogoModel chosen=Array.Find(SavedModels, m => m.Key==parts[1]);
          Color p, a;
          string readName, readSubtitle;
          if (chosen==null || !TryColor(parts[2],out p) || !TryColor(parts[3],out a))
            return false;
          // A bad base64 field throws FormatException, which the outer catch handles. Invalid
          // UTF-8 throws from the strict encoding and is caught here.
          try { readName=Utf8.GetString(Convert.FromBase64String(parts[4]));
                readSubtitle=Utf8.GetString(Convert.FromBase64String(parts[5])); }
          catch (ArgumentException) { return false; }
          // Applies the same text rules as Encode, so a hand-edited record cannot bring in blank,
          // oversized or control-laden text.
          if (!ValidText(readName,readSubtitle)) return false;
          model=chosen; name=readName; subtitle=readSubtitle;
          primary=p; accent=a; return true;
        }
      } catch (FormatException) { return false; }
        catch (ArgumentException) { return false; }
        catch (IOException) { return false; }
        catch (NotSupportedException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (COMException) { return false; }
    }
}
}
