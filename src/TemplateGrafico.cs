/*
 * Holds the chart look — line and marker colours, marker type and size, background, grid and text
 * colours, grid line style, legend border and background — and moves it to and from the settings
 * XML. Retrive reads the first Linea, Chart and Legenda nodes when a Grafico node is present and
 * falls back to the Default fields otherwise. Save writes an instance back, either updating those
 * nodes or creating the whole Grafico subtree, then saves the document to
 * Configuration.PathSettings. Colours travel as strings parsed by BrushConverter; marker type and
 * line style travel as enum names parsed by the two Get methods.
 */
using System.Windows.Media;
using OxyPlot;
using wcl;
using System.Xml;
using System;

public class TemplateGrafico
    {
        //ToolBar
        public Brush LineColor { set; get; }
        public Brush MarkerColor { set; get; }
        /// <summary>
        /// Stored as its enum name; only Circle and Square read back as themselves.
        /// </summary>
        public MarkerType MarkerType { set; get; }
        public int MarkerSize { set; get; }
        //Chart
        public Brush BackgroundColor { set; get; }
        public Brush GridLinesColor { set; get; }
        /// <summary>
        /// Stored as its enum name and read back through GetLineStyle, which knows only Dash and
        /// Dot.
        /// </summary>
        public LineStyle GridLineStyle { set; get; }
        public Brush TextsColor { set; get; }
        //Legend
        public Brush LegendBorderColor { set; get; }
        public Brush LegendBackgroundColor { set; get; }

        //DEFAULT VALUES
        //ToolBar
        public readonly Brush DefaultLineColor = (SolidColorBrush)new BrushConverter().ConvertFrom("#6282A6");
        /// <summary>
        /// Defaults are instance fields built anew for each TemplateGrafico. They are copied into
        /// the properties only when the settings hold no Grafico node.
        /// </summary>
        public readonly Brush DefaultMarkerColor = (SolidColorBrush)new BrushConverter().ConvertFrom("#527296");
        public readonly MarkerType DefaultMarkerType = MarkerType.Circle;
        public readonly int DefaultMarkerSize = 5;
        //Chart
        public readonly Brush DefaultBackgroundColor = Brushes.Transparent;
        public readonly Brush DefaultGridLinesColor = Brushes.LightGray;
        public readonly LineStyle DefaultGridLineStyle = LineStyle.Dash;
        public readonly Brush DefaultTextsColor = Brushes.Black;
        //Legend
        public readonly Brush DefaultLegendBorderColor = Brushes.LightGray;
        public readonly Brush DefaultLegendBackgroundColor = Brushes.Lavender;

        /// <summary>
        /// Only the presence of a Grafico node is checked. After that, the first Linea, Chart and
        /// Legenda nodes and every attribute read below must exist, or the indexing throws. Each
        /// colour string must parse to a solid colour for the casts to succeed.
        /// </summary>
        public static TemplateGrafico Retrive()
        {
            XmlDocument xdoc = Xml.ReturnSettings();
            TemplateGrafico tg = new TemplateGrafico();

            XmlNodeList GraficoNodes = Xml.ReturnNodes(xdoc, "Grafico");

            if (GraficoNodes.Count > 0)
            {
                XmlNodeList LineaNode = Xml.ReturnNodes(xdoc, "Linea");
                XmlNodeList ChartNode = Xml.ReturnNodes(xdoc, "Chart");
                XmlNodeList LegendaNode = Xml.ReturnNodes(xdoc, "Legenda");

                tg.LineColor = (SolidColorBrush)new BrushConverter().ConvertFrom(LineaNode[0].Attributes["LineColor"].InnerText);
                tg.MarkerColor = (SolidColorBrush)new BrushConverter().ConvertFrom(LineaNode[0].Attributes["MarkerColor"].InnerText);
                tg.MarkerType = GetMarkerType(LineaNode[0].Attributes["MarkerType"].InnerText);
                // Convert.ToInt32 throws on a non-numeric size.
                tg.MarkerSize = Convert.ToInt32(LineaNode[0].Attributes["MarkerSize"].InnerText);

                tg.BackgroundColor = (SolidColorBrush)new BrushConverter().ConvertFrom(ChartNode[0].Attributes["BackgroundColor"].InnerText);
                tg.GridLinesColor = (SolidColorBrush)new BrushConverter().ConvertFrom(ChartNode[0].Attributes["GridLinesColor"].InnerText);
                tg.GridLineStyle = GetLineStyle(ChartNode[0].Attributes["GridLineStyle"].InnerText);
                tg.TextsColor = (SolidColorBrush)new BrushConverter().ConvertFrom(ChartNode[0].Attributes["TextsColor"].InnerText);

                tg.LegendBorderColor = (SolidColorBrush)new BrushConverter().ConvertFrom(LegendaNode[0].Attributes["LegendBorderColor"].InnerText);
                tg.LegendBackgroundColor = (SolidColorBrush)new BrushConverter().ConvertFrom(LegendaNode[0].Attributes["LegendBackgroundColor"].InnerText);
            }
            else
            {
                tg.LineColor = tg.DefaultLineColor;
                tg.MarkerColor = tg.DefaultMarkerColor;
                tg.MarkerType = tg.DefaultMarkerType;
                tg.MarkerSize = tg.DefaultMarkerSize;

                tg.BackgroundColor = tg.DefaultBackgroundColor;
                tg.GridLinesColor = tg.DefaultGridLinesColor;
                tg.GridLineStyle = tg.DefaultGridLineStyle;
                tg.TextsColor = tg.DefaultTextsColor;

                tg.LegendBorderColor = tg.DefaultLegendBorderColor;
                tg.LegendBackgroundColor = tg.DefaultLegendBackgroundColor;
            }

            return tg;
        }
        /// <summary>
        /// SolidColorBrush.ToString gives #AARRGGBB, so the default line colour #6282A6 is stored
        /// as #FF6282A6, which Retrive parses back to the same colour.
        /// </summary>
        public static void Save(TemplateGrafico tg)
        {
            XmlDocument xdoc = Xml.ReturnSettings();
            XmlNodeList GraficoNode = Xml.ReturnNodes(xdoc, "Grafico");

            if (GraficoNode.Count > 0)
            {
                XmlNodeList LineaNode = Xml.ReturnNodes(xdoc, "Linea");
                XmlNodeList ChartNode = Xml.ReturnNodes(xdoc, "Chart");
                XmlNodeList LegendaNode = Xml.ReturnNodes(xdoc, "Legenda");

                Xml.UpdateAttribute(LineaNode[0], "LineColor", tg.LineColor.ToString());
                Xml.UpdateAttribute(LineaNode[0], "MarkerColor", tg.MarkerColor.ToString());
                Xml.UpdateAttribute(LineaNode[0], "MarkerType", tg.MarkerType.ToString());
                Xml.UpdateAttribute(LineaNode[0], "MarkerSize", tg.MarkerSize.ToString());

                Xml.UpdateAttribute(ChartNode[0], "BackgroundColor", tg.BackgroundColor.ToString());
                Xml.UpdateAttribute(ChartNode[0], "GridLinesColor", tg.GridLinesColor.ToString());
                Xml.UpdateAttribute(ChartNode[0], "GridLineStyle", tg.GridLineStyle.ToString());
                Xml.UpdateAttribute(ChartNode[0], "TextsColor", tg.TextsColor.ToString());

                Xml.UpdateAttribute(LegendaNode[0], "LegendBorderColor", tg.LegendBorderColor.ToString());
                Xml.UpdateAttribute(LegendaNode[0], "LegendBackgroundColor", tg.LegendBackgroundColor.ToString());
            }
            else
            {
                // With no Grafico node, a new one is added under the first Impostazioni element,
                // which must exist. It gets Linea, Chart and Legenda children carrying every
                // attribute Retrive reads.
                XmlNode GraficoNodeChild = Xml.CreateNode(xdoc, xdoc.GetElementsByTagName("Impostazioni")[0], "Grafico", "", false);

                XmlNode LineaNode = Xml.CreateNode(xdoc, GraficoNodeChild, "Linea", "", false);
                Xml.CreateAttribute(xdoc, LineaNode, "LineColor", tg.LineColor.ToString());
                Xml.CreateAttribute(xdoc, LineaNode, "MarkerColor", tg.MarkerColor.ToString());
                Xml.CreateAttribute(xdoc, LineaNode, "MarkerType", tg.MarkerType.ToString());
                Xml.CreateAttribute(xdoc, LineaNode, "MarkerSize", tg.MarkerSize.ToString());

                XmlNode ChartNode = Xml.CreateNode(xdoc, GraficoNodeChild, "Chart", "", false);
                Xml.CreateAttribute(xdoc, ChartNode, "BackgroundColor", tg.BackgroundColor.ToString());
                Xml.CreateAttribute(xdoc, ChartNode, "GridLinesColor", tg.GridLinesColor.ToString());
                Xml.CreateAttribute(xdoc, ChartNode, "GridLineStyle", tg.GridLineStyle.ToString());
                Xml.CreateAttribute(xdoc, ChartNode, "TextsColor", tg.TextsColor.ToString());

                XmlNode LegendaNode = Xml.CreateNode(xdoc, GraficoNodeChild, "Legenda", "", false);
                Xml.CreateAttribute(xdoc, LegendaNode, "LegendBorderColor", tg.LegendBorderColor.ToString());
                Xml.CreateAttribute(xdoc, LegendaNode, "LegendBackgroundColor", tg.LegendBackgroundColor.ToString());
            }

            // Both branches change only the in-memory document; nothing reaches disk until this
            // call.
            xdoc.Save(Configuration.PathSettings);
        }
        /// <summary>
        /// Any name other than Circle or Square, such as "None" or "Diamond", yields Triangle, so a
        /// saved MarkerType.None comes back as Triangle.
        /// </summary>
        public static MarkerType GetMarkerType(string marker)
        {
            switch (marker)
            {
                case "Circle":
                    return MarkerType.Circle;
                case "Square":
                    return MarkerType.Square;
                default:
                    return MarkerType.Triangle;
            }
        }
        /// <summary>
        /// Only Dash and Dot are recognised; any other name, such as "DashDot", gives Solid.
        /// </summary>
        public static LineStyle GetLineStyle(string line)
        {
            switch (line)
            {
                case "Dash":
                    return LineStyle.Dash;
                case "Dot":
                    return LineStyle.Dot;
                default:
                    return LineStyle.Solid;
            }
        }
    }
