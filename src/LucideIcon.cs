/*
 * Draws a stroked vector icon chosen by NameKey from SVG files embedded in the assembly. Load
 * turns a named resource into frozen geometries and caches them in a static dictionary that all
 * instances share under a lock. OnRender scales the 24-unit icon space to fit the control's
 * smaller dimension, centres it, and strokes each geometry with a rounded pen. Resources that
 * cannot be found draw nothing and are not cached, so they are looked up again on the next render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;

namespace SuiteApp
{
    /// <summary>Vector icon drawn from embedded 24-pixel Lucide SVG resources.</summary>
    public class LucideIcon:Control
    {
        /// <summary>
        /// Defaults to "file". AffectsRender redraws the icon whenever the name changes.
        /// </summary>
        public static readonly DependencyProperty NameKeyProperty=DependencyProperty.Register(nameof(NameKey),typeof(string),typeof(LucideIcon),new FrameworkPropertyMetadata("file",FrameworkPropertyMetadataOptions.AffectsRender));
        public string NameKey{get{return(string)GetValue(NameKeyProperty);}set{SetValue(NameKeyProperty,value);}}
        static readonly Dictionary<string,List<Geometry>> Cache=new Dictionary<string,List<Geometry>>();
        public LucideIcon(){Width=20;Height=20;IsHitTestVisible=false;Focusable=false;}

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // For example, a 30x20 control gives scale 20/24, draws a 20x20 icon, and offsets x by
            // (30-20)/2 = 5 and y by 0.
            double scale=Math.Min(ActualWidth,ActualHeight)/24;
            // The check comes before any push, so a zero-size control returns without leaving the
            // transform stack unbalanced.
            if(scale<=0)return;
            dc.PushTransform(new TranslateTransform((ActualWidth-24*scale)/2,(ActualHeight-24*scale)/2));
            dc.PushTransform(new ScaleTransform(scale,scale));
            // Width 1.8 is in icon units and scales with the icon. A null Foreground falls back to
            // the theme's Text brush.
            var pen=new Pen(Foreground ?? Theme.Brush("Text"),1.8){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round,LineJoin=PenLineJoin.Round};
            foreach(var geometry in Load(NameKey))dc.DrawGeometry(null,pen,geometry);
            dc.Pop();dc.Pop();
        }

        static List<Geometry> Load(string name)
        {
            // These aliases map older icon names to the resource names actually embedded.
            if(name=="history")name="rotate-ccw-clock";
            if(name=="circle-help")name="circle-question-mark";
            lock(Cache)
            {
                if(Cache.TryGetValue(name,out var c))return c;
                var result=new List<Geometry>();
                var assembly=Assembly.GetExecutingAssembly();
                using(var stream=assembly.GetManifestResourceStream($"SuiteApp.Assets.Lucide.{name}.svg"))
                {
                    // Returns before caching, so a missing resource gives an empty list and is
                    // retried on later calls.
                    if(stream==null)return result;
                    var document=XDocument.Load(stream);
                    foreach(var element in document.Root.Elements())
                    {
                        Geometry g;
                        switch(element.Name.LocalName)
                        {
                            case "path":g=Geometry.Parse(element.Attribute("d").Value);break;
                            case "circle":g=new EllipseGeometry(new Point(D("cx"),D("cy")),D("r"),D("r"));break;
                            case "line":g=new LineGeometry(new Point(D("x1"),D("y1")),new Point(D("x2"),D("y2")));break;
                            // When ry is absent it takes rx, and rx itself defaults to 0.
                            case "rect":g=new RectangleGeometry(new Rect(D("x"),D("y"),D("width"),D("height")),D("rx"),D("ry",D("rx")));break;
                            // Any other element type is ignored.
                            default:g=null;break;
                        }
                        // Freezing makes each cached geometry immutable, so one instance can be
                        // shared by every control that draws the same icon.
                        if(g!=null){g.Freeze();result.Add(g);}
                        // Parsing uses the invariant culture, so "1.5" reads correctly under
                        // comma-decimal locales. A missing or unparseable attribute yields the
                        // fallback.
                        double D(string key,double fallback=0)=>double.TryParse(element.Attribute(key)?.Value,NumberStyles.Float,CultureInfo.InvariantCulture,out var value)?value:fallback;
                    }
                }
                Cache[name]=result;
                return result;
            }
        }
    }
}
