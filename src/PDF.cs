/*
 * Builds a PDF report of CO2 measurement campaigns and then previews it in a window, sends it to a
 * printer, or leaves it at an export path. The public Generate overloads read each campaign's
 * measurements and put OxyPlot charts into the given Grid so that WPF lays them out. They then
 * wait for each plot's Loaded event to save it as a PNG in Configuration.PathTemporaryFile. Once
 * the last chart is saved, the private Generate writes the document: an optional cover page from
 * ReportSettings, then one page per campaign with its details, statistics, saved chart, optional
 * confinement index and comments. Finally it deletes the PNG files in the temporary folder and
 * prints, previews or stops.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Windows;
using Image = iTextSharp.text.Image;
using RALNERIA.User_Code;
using RALNERIA.Compact;

/// <summary>
/// Every member is static; charts reach the PDF step through image files named by series title and
/// index, not through fields.
/// </summary>
public class PDF
{
	/// <summary>
	/// Single-campaign preview or print entry point. Nothing is written until the plot raises
	/// Loaded, so the Grid must be in a visual tree that gets loaded. The report is then written as
	/// tmp.pdf in the temporary folder.
	/// </summary>
	public static void Generate(Grid container, FileCO2.CampaignInfo campaign, Dictionary<string, string> translations, Window preview, bool print = false)
	{
		try
		{   
			List<Measurement> allMeasurements = FileCO2.GetMeasurements(campaign.Path);
			Chart chart = new Chart(1, 1000, 500);
			// Adding the plot to the container is what lets WPF lay it out and raise Loaded; a
			// plot that is never shown is never saved.
			container.Children.Add(chart.plots[0]);
			chart.plots[0].Series[0].ItemsSource = allMeasurements;
			if (allMeasurements.Count != 0)
			{
				// Pads the vertical range by 2 on each side, so readings from 400 to 900 give an
				// axis from 398 to 902. An empty list keeps the axis defaults, because Max and Min
				// would throw on it.
				chart.plots[0].Axes[1].Maximum = allMeasurements.Max(meas => meas.CO2) + 2;
				chart.plots[0].Axes[1].Minimum = allMeasurements.Min(meas => meas.CO2) - 2;
			}
			chart.plots[0].Loaded += (sender, e) =>
			{
				OxyPlot.Wpf.Plot plot = (OxyPlot.Wpf.Plot)sender;
				// The report writer loads "CO2 (ppm)" plus the campaign index plus ".png", so it
				// finds this image only if the series title is exactly "CO2 (ppm)".
				plot.SaveBitmap(Configuration.PathTemporaryFile + plot.Series[0].Title + 0 + ".png", 0, 0, null);
				// This runs later inside the event handler, after the surrounding try has exited,
				// so the try does not catch failures here; the private Generate logs its own
				// errors.
				Generate(Configuration.PathTemporaryFile, new List<FileCO2.CampaignInfo>() { campaign }, translations, preview, print);
			};
		}
		catch (Exception ex)
		{
			// Errors while reading measurements or building the chart are logged, and no report is
			// produced.
			Log.PendingError(ex);
		}
	}

	/// <summary>
	/// Multi-campaign preview or print: one chart per campaign, and the report is written only
	/// after every chart has been saved. With an empty list no handler is attached, so no PDF is
	/// created.
	/// </summary>
	public static void Generate(Grid container, List<FileCO2.CampaignInfo> campaigns, Dictionary<string, string> translations, Window preview, bool print = false)
	{
		try
		{
			List<List<Measurement>> allMeasurementsList = new List<List<Measurement>>();
			foreach (FileCO2.CampaignInfo campaign in campaigns)
			{
				allMeasurementsList.Add(FileCO2.GetMeasurements(campaign.Path));
			}

			// Three plots are created per campaign but only every third one (index i * 3) is shown
			// and saved; with two campaigns, plots 0 and 3 of six are used.
			Chart chart = new Chart(allMeasurementsList.Count * 3, 1000, 500);
			// x is captured by every Loaded handler and counts the charts saved so far. Each PNG's
			// suffix is therefore the order in which its plot finished loading.
			int x = 0;
			for (int i = 0; i < allMeasurementsList.Count; i += 1)
			{
				container.Children.Add(chart.plots[i * 3]);
				chart.plots[i * 3].Series[0].ItemsSource = allMeasurementsList[i];
				if (allMeasurementsList[i].Count != 0)
				{
					chart.plots[i * 3].Axes[1].Maximum = allMeasurementsList[i].Max(meas => meas.CO2) + 2;
					chart.plots[i * 3].Axes[1].Minimum = allMeasurementsList[i].Min(meas => meas.CO2) - 2;
				}
				chart.plots[i*3].Loaded += (sender, e) =>
				{
					OxyPlot.Wpf.Plot plot = (OxyPlot.Wpf.Plot)sender;
					plot.SaveBitmap(Configuration.PathTemporaryFile + plot.Series[0].Title + x + ".png", 0, 0, null);
					// With three campaigns the suffixes are 0, 1 and 2, and the handler saving
					// suffix 2 starts the report; x is raised only afterwards, so the check uses
					// the count before this save.
					if (x + 1 == allMeasurementsList.Count)
					{
						Generate(Configuration.PathTemporaryFile, campaigns, translations, preview, print);
					}
					x += 1;
				};
			}
		}
		catch (Exception ex)
		{
			Log.PendingError(ex);
		}
	}

	/// <summary>
	/// Export variant: the same chart pipeline, but the finished report is written straight to
	/// path, which here is a full file name, with no printing and no preview window.
	/// </summary>
	public static void Generate(Grid container, string path, List<FileCO2.CampaignInfo> campaigns, Dictionary<string, string> translations)
	{
		try
		{
			List<List<Measurement>> allMeasurementsList = new List<List<Measurement>>();
			foreach (FileCO2.CampaignInfo campaign in campaigns)
			{
				allMeasurementsList.Add(FileCO2.GetMeasurements(campaign.Path));
			}

			Chart chart = new Chart(allMeasurementsList.Count * 3, 1000, 500);
			int x = 0;
			for (int i = 0; i < allMeasurementsList.Count; i += 1)
			{
				container.Children.Add(chart.plots[i * 3]);
				chart.plots[i * 3].Series[0].ItemsSource = allMeasurementsList[i];
				if (allMeasurementsList[i].Count != 0)
				{
					chart.plots[i * 3].Axes[1].Maximum = allMeasurementsList[i].Max(meas => meas.CO2) + 2;
					chart.plots[i * 3].Axes[1].Minimum = allMeasurementsList[i].Min(meas => meas.CO2) - 2;
				}
				chart.plots[i*3].Loaded += (sender, e) =>
				{
					OxyPlot.Wpf.Plot plot = (OxyPlot.Wpf.Plot)sender;
					plot.SaveBitmap(Configuration.PathTemporaryFile + plot.Series[0].Title + x + ".png", 0, 0, null);
					if (x + 1 == allMeasurementsList.Count)
					{
						// export = true makes the writer open path itself instead of path +
						// "tmp.pdf" and skips both print and preview, which is why preview can be
						// null.
						Generate(path, campaigns, translations, null, false, true);
					}
					x += 1;
				};
			}
		}
		catch (Exception ex)
		{
			Log.PendingError(ex);
		}
	}
	
	/// <summary>
	/// Writes the report to path + "tmp.pdf", or to path itself when exporting, reading the chart
	/// PNGs the public overloads saved first; it must run only after those files exist.
	/// </summary>
	private static void Generate(string path, List<FileCO2.CampaignInfo> campaigns, Dictionary<string, string> translations, Window preview, bool print, bool export = false)
	{   
		try
		{
			using(FileStream fs = new FileStream(export ? path : path + "tmp.pdf", FileMode.Create))
			{
				// Creo il documento e leggo le impostazioni del report
				Document document = new Document(PageSize.A4, 36, 36, 36, 36);
				PdfWriter writer = PdfWriter.GetInstance(document, fs);
				document.Open();
				
				// Viewers open the file on page 1 at zoom factor 1.
				PdfAction action = PdfAction.GotoLocalPage(1, new PdfDestination(PdfDestination.XYZ, -1, -1, 1), writer);
				writer.SetOpenAction(action);

				// Dichiaro i Font utilizzati
				Font fTitle = FontFactory.GetFont("Arial", 24, Font.NORMAL);
				Font fTitle2 = FontFactory.GetFont("Arial", 24, Font.BOLD);
				Font fData = FontFactory.GetFont("Arial", 10, Font.NORMAL);
				Font fData2 = FontFactory.GetFont("Arial", 10, Font.BOLD);
				Font fData3 = FontFactory.GetFont("Arial", 5, Font.NORMAL);
				Font fTitle3 = FontFactory.GetFont("Arial", 10, Font.BOLD);
				Font fTitle4 = FontFactory.GetFont("Arial", 12, Font.UNDERLINE);

				// Imposto le impostazioni del report se server la prima pagina
				ReportSettings rs = ReportSettings.Retrive(); // Leggo le impostazioni del report
				// Without saved settings there is no cover page, and the first campaign page
				// begins the document.
				if (rs != null)
				{   
					// Creo la prima pagina del report, quella in cui viene riportato lo stemma, ed una stringa di introduzione
					PdfPTable firstPage = new PdfPTable(1);
					firstPage.WidthPercentage = 100;
					// Creo una "tabella" che contiene tutto il necessario per creare una cella richiesta dalla prima pagina
					Image img = Image.GetInstance(ReportSettings.ImageToByte(rs.Image.Source));
					img.ScaleToFit(img.Width, img.Height);
					PdfPCell imagecell = new PdfPCell(img);
					imagecell.Border = 0;
					imagecell.VerticalAlignment = Element.ALIGN_TOP;
					PdfPCell firstrow = new PdfPCell(new Phrase(rs.Title, fTitle));
					firstrow.Padding = 0;
					firstrow.HorizontalAlignment = Element.ALIGN_CENTER;
					firstrow.VerticalAlignment = Element.ALIGN_MIDDLE;
					string newLine = "\n";
					string toBreak = rs.Author + newLine + rs.Society + newLine + rs.Comments;
					// Joining with newlines and splitting with RemoveEmptyEntries drops blank
					// fields: Author "A", an empty Society and Comments "C" give two lines, "A"
					// and "C", with no gap.
					string[] pars = toBreak.Split(new string[] { newLine }, StringSplitOptions.RemoveEmptyEntries);
					string result = string.Join(newLine, pars);
					PdfPCell secondrow = new PdfPCell(new Phrase(result));
					secondrow.Border = 0;
					secondrow.HorizontalAlignment = Element.ALIGN_RIGHT;
					secondrow.VerticalAlignment = Element.ALIGN_BOTTOM;
					// Imposto l'altezza della cella per ricoprire interamente lo spazio disponibile e centrare il contenuto
					imagecell.FixedHeight = (770 - img.Height) /2;
					secondrow.FixedHeight = 770 - img.Height - imagecell.FixedHeight;
					firstrow.FixedHeight = 770 - imagecell.FixedHeight - secondrow.FixedHeight;
					firstPage.AddCell(imagecell);
					firstPage.AddCell(firstrow);
					firstPage.AddCell(secondrow);
					document.Add(firstPage);
				}
		
				int count = 0; // Contatore delle campagne
				foreach (FileCO2.CampaignInfo camp in campaigns)
				{
					// Per ogni campagna, creo una nuova pagina
					document.NewPage();
					document.Add(new Chunk(camp.CampaignName, fData2));
					// A two-column layout table whose cells are placed later in an order that
					// depends on whether the campaign has an image.
					PdfPTable pp = new PdfPTable(2);
					pp.WidthPercentage = 100;
					PdfPCell pc = new PdfPCell();
					pc.Border = 0;
					pc.AddElement(new Phrase(" ", fData));
					// The widths 120 and 280 are relative, giving labels 30% and values 70% of the
					// cell.
					PdfPTable pp1 = new PdfPTable(new float[] { 120, 280 });
					pp1.SpacingBefore = 2;
					pp1.WidthPercentage = 100;
					PdfPCell ppc1 = new PdfPCell(new Phrase(translations["Operatore"], fData2));
					ppc1.MinimumHeight = 20;
					ppc1.VerticalAlignment = Element.ALIGN_MIDDLE;
					// A null or empty operator or place prints as an empty cell.
					PdfPCell ppc2 = new PdfPCell(new Phrase((!String.IsNullOrEmpty(camp.Operator)) ? camp.Operator : "", fData));
					ppc2.VerticalAlignment = Element.ALIGN_MIDDLE;
					PdfPCell ppc3 = new PdfPCell(new Phrase(translations["Luogo"], fData2));
					ppc3.MinimumHeight = 20;
					ppc3.VerticalAlignment = Element.ALIGN_MIDDLE;
					PdfPCell ppc4 = new PdfPCell(new Phrase((!String.IsNullOrEmpty(camp.Place)) ? camp.Place : "", fData));
					ppc4.VerticalAlignment = Element.ALIGN_MIDDLE;
					pp1.AddCell(ppc1);
					pp1.AddCell(ppc2);
					pp1.AddCell(ppc3);
					pp1.AddCell(ppc4);
					pc.AddElement(pp1);
					Image img = null;
					if (camp.Image != null)
					{
						img = Image.GetInstance(ReportSettings.ImageToByte(camp.Image));
						img.ScaleToFit(img.Width, img.Height);
						img.Alignment = Element.ALIGN_RIGHT;
						img.SpacingBefore = 2;
					}
					PdfPCell pc2k = new PdfPCell();
					pc.Padding = 0;
					pc2k.Border = 0;
					pc2k.AddElement(new Phrase(" ", fData));
					// When the campaign has no image, img stays null, and pc2k is then left out of
					// the layout.
					pc2k.AddElement(img);
					PdfPCell pc3 = new PdfPCell();
					pc3.Border = 0;
					pc3.AddElement(new Phrase(translations["CampagnaMisurazione"], fData));
					PdfPTable pp2 = new PdfPTable(new float[] { 120, 280 });
					pp2.SpacingBefore = 2;
					pp2.WidthPercentage = 100;
					PdfPCell ppc5 = new PdfPCell(new Phrase(translations["DataInizio"], fData2));
					ppc5.MinimumHeight = 20;
					ppc5.VerticalAlignment = Element.ALIGN_MIDDLE;
					// In this custom pattern, '/' and ':' are replaced by the current culture's
					// date and time separators.
					PdfPCell ppc6 = new PdfPCell(new Phrase(camp.StartDate.ToString("yyyy/MM/dd HH:mm:ss"), fData));
					ppc6.VerticalAlignment = Element.ALIGN_MIDDLE;
					PdfPCell ppc7 = new PdfPCell(new Phrase(translations["DataFine"], fData2));
					ppc7.MinimumHeight = 20;
					ppc7.VerticalAlignment = Element.ALIGN_MIDDLE;
					PdfPCell ppc8 = new PdfPCell(new Phrase(camp.StopDate.ToString("yyyy/MM/dd HH:mm:ss"), fData));
					ppc8.VerticalAlignment = Element.ALIGN_MIDDLE;
					pp2.AddCell(ppc5);
					pp2.AddCell(ppc6);
					pp2.AddCell(ppc7);
					pp2.AddCell(ppc8);
					pc3.AddElement(pp2);
					// Aggiungo la tabella delle statistiche (Minimi, Massimi, Media)
					List<Measurement> allMeasurements = FileCO2.GetMeasurements(camp.Path);
					PdfPCell pc4 = new PdfPCell();
					pc4.Padding = 0;
					pc4.PaddingLeft = 20;
					pc4.Border = 0;
					pc4.AddElement(new Phrase(translations["Statistiche"], fData));
					PdfPTable pp3 = new PdfPTable(4);
					pp3.SpacingBefore = 2;
					pp3.WidthPercentage = 100;
					PdfPCell ppc9 = new PdfPCell(new Phrase("CO2 (ppm)", fData2));
					ppc9.MinimumHeight = 20;
					ppc9.HorizontalAlignment = Element.ALIGN_CENTER;
					ppc9.VerticalAlignment = Element.ALIGN_MIDDLE;
					// A campaign with no measurements leaves the unit and the Min/Max/Average cells
					// below empty.
					PdfPCell ppc10 = new PdfPCell(new Phrase("T (°" + allMeasurements.Select(meas => meas.Unit).FirstOrDefault() + ")", fData2));
					ppc10.HorizontalAlignment = Element.ALIGN_CENTER;
					ppc10.VerticalAlignment = Element.ALIGN_MIDDLE;
					// A label containing %, such as "UR%", becomes "UR (%)".
					PdfPCell ppc11 = new PdfPCell(new Phrase(translations["HR"].Replace("%", " (%)"), fData2));
					ppc11.HorizontalAlignment = Element.ALIGN_CENTER;
					ppc11.VerticalAlignment = Element.ALIGN_MIDDLE;
					PdfPCell ppc12 = new PdfPCell(new Phrase("Min:", fData2));
					ppc12.MinimumHeight = 20;
					ppc12.VerticalAlignment = Element.ALIGN_MIDDLE;
					// Casting to a nullable type makes Min return null on an empty list instead of
					// throwing, and ?. with ?? turns that null into an empty string. CO2 is
					// printed with no decimals; temperature and humidity get one.
					PdfPCell ppc13 = new PdfPCell(new Phrase(allMeasurements.Min(meas => (int?)meas.CO2)?.ToString("F0") ?? "", fData));
					ppc13.HorizontalAlignment = Element.ALIGN_CENTER;
					ppc13.VerticalAlignment = Element.ALIGN_MIDDLE;
					PdfPCell ppc14 = new PdfPCell(new Phrase(allMeasurements.Min(meas => (double?)meas.Temperature)?.ToString("F1") ?? "", fData));
					ppc14.HorizontalAlignment = Element.ALIGN_CENTER;
					ppc14.VerticalAlignment = Element.ALIGN_MIDDLE;
					PdfPCell ppc15 = new PdfPCell(new Phrase(allMeasurements.Min(meas => (double?)meas.Humidity)?.ToString("F1") ?? "", fData));
					ppc15.HorizontalAlignment = Element.ALIGN_CENTER;
					ppc15.VerticalAlignment = Element.ALIGN_MIDDLE;
					PdfPCell ppc16 = new PdfPCell(new Phrase("Max:", fData2));
					ppc16.MinimumHeight = 20;
					ppc16.VerticalAlignment = Element.ALIGN_MIDDLE;
					PdfPCell ppc17 = new PdfPCell(new Phrase(allMeasurements.Max(meas => (int?)meas.CO2)?.ToString("F0") ?? "", fData));
					ppc17.HorizontalAlignment = Element.ALIGN_CENTER;
					ppc17.VerticalAlignment = Element.ALIGN_MIDDLE;
					PdfPCell ppc18 = new PdfPCell(new Phrase(allMeasurements.Max(meas => (double?)meas.Temperature)?.ToString("F1") ?? "", fData));
					ppc18.HorizontalAlignment = Element.ALIGN_CENTER;
					ppc18.VerticalAlignment = Element.ALIGN_MIDDLE;
					PdfPCell ppc19 = new PdfPCell(new Phrase(allMeasurements.Max(meas => (double?)meas.Humidity)?.ToString("F1") ?? "", fData));
					ppc19.HorizontalAlignment = Element.ALIGN_CENTER;
					ppc19.VerticalAlignment = Element.ALIGN_MIDDLE;
					PdfPCell ppc20 = new PdfPCell(new Phrase(translations["Media"], fData2));
					ppc20.MinimumHeight = 20;
					ppc20.VerticalAlignment = Element.ALIGN_MIDDLE;
					// Averaging int? yields a double?, so "F0" rounds the mean CO2 to a whole
					// number: 812.6 prints as 813.
					PdfPCell ppc21 = new PdfPCell(new Phrase(allMeasurements.Average(meas => (int?)meas.CO2)?.ToString("F0") ?? "", fData));
					ppc21.HorizontalAlignment = Element.ALIGN_CENTER;
					ppc21.VerticalAlignment = Element.ALIGN_MIDDLE;
					PdfPCell ppc22 = new PdfPCell(new Phrase(allMeasurements.Average(meas => (double?)meas.Temperature)?.ToString("F1") ?? "", fData));
					ppc22.HorizontalAlignment = Element.ALIGN_CENTER;
					ppc22.VerticalAlignment = Element.ALIGN_MIDDLE;
					PdfPCell ppc23 = new PdfPCell(new Phrase(allMeasurements.Average(meas => (double?)meas.Humidity)?.ToString("F1") ?? "", fData));
					ppc23.HorizontalAlignment = Element.ALIGN_CENTER;
					ppc23.VerticalAlignment = Element.ALIGN_MIDDLE;
					// The empty cell fills the top-left corner. The four-column table then reads
					// as a header row (CO2, T, HR) followed by Min, Max and Average rows.
					pp3.AddCell(new PdfPCell());
					pp3.AddCell(ppc9);
					pp3.AddCell(ppc10);
					pp3.AddCell(ppc11);
					pp3.AddCell(ppc12);
					pp3.AddCell(ppc13);
					pp3.AddCell(ppc14);
					pp3.AddCell(ppc15);
					pp3.AddCell(ppc16);
					pp3.AddCell(ppc17);
					pp3.AddCell(ppc18);
					pp3.AddCell(ppc19);
					pp3.AddCell(ppc20);
					pp3.AddCell(ppc21);
					pp3.AddCell(ppc22);
					pp3.AddCell(ppc23);
					pc4.AddElement(pp3);
					pp.AddCell(pc);
					// Without an image, the stats cell spans two rows on the right and the dates
					// cell drops below the details on the left. With an image, the image sits
					// beside the details, and dates and stats share the second row.
					if (camp.Image == null)
					{
						pc4.Rowspan = 2;
						pc3.PaddingTop = 20;
						pp.AddCell(pc4);
						pp.AddCell(pc3);
					}
					else
					{
						pp.AddCell(pc2k);
						pp.AddCell(pc3);
						pp.AddCell(pc4);
					}
					document.Add(pp);
					// Aggiungo il grafico
					PdfPTable imgPlot = new PdfPTable(1);
					imgPlot.WidthPercentage = 100;
					Image imgGr = null;
					// The name must match the PNG saved by the Loaded handlers: "CO2 (ppm)" plus
					// count, which starts at 0 and is raised only after each campaign's chart is
					// added.
					imgGr = Image.GetInstance(Configuration.PathTemporaryFile + "CO2 (ppm)" + count + ".png");
					// ScaleToFit keeps the aspect ratio while fitting within 1000 by 500.
					imgGr.ScaleToFit(1000, 500);
					PdfPCell imgGrCell = new PdfPCell(imgGr);
					imgGrCell.PaddingTop = 20;
					imgGrCell.Border = 0;
					imgGrCell.HorizontalAlignment = Element.ALIGN_CENTER;
					imgPlot.AddCell(imgGrCell);
					document.Add(imgPlot);
					// Avanzo di una campanga
					count += 1;
					// Se è prevista la stampa dell'indice di contenimento la stampo
					if (camp.ConfinementIndex && camp.Periods.Count > 0)
					{
						// Reached only when the campaign asks for the index and has at least one
						// period to measure over.
						Paragraph pgrCi = new Paragraph(new Chunk(translations["DecretoIndice"], fData));
						pgrCi.SpacingBefore = 20;
						document.Add(pgrCi);
						PdfPTable pCi = new PdfPTable(1);
						pCi.WidthPercentage = 100;
						pCi.SpacingBefore = 3;
						Paragraph phCi = new Paragraph();
						phCi.Add(new Chunk(translations["DettagliCalcolo"], fTitle4));
						phCi.Add(new Chunk("  [2,5/log10(2)] * log10(1 + f1 + 3f2)\n\n", fData));
						phCi.Add(new Chunk(translations["Risultato"], fTitle4));
						// The formula text is fixed here; the number after it comes from
						// CalculateConfinementIndex, which yields an empty string if it fails.
						phCi.Add(new Chunk("  " + CalculateConfinementIndex(camp), fData));
						phCi.Leading = 24;
						PdfPCell pcCi = new PdfPCell(phCi);
						pcCi.FixedHeight = 60;
						pcCi.VerticalAlignment = Element.ALIGN_MIDDLE;
						pCi.AddCell(pcCi);
						document.Add(pCi);
					}
						
					// Aggiungo le note alla fine della sessione
					Paragraph pgr = new Paragraph(new Chunk(translations["Commenti"], fData));
					pgr.SpacingBefore = 20;
					document.Add(pgr);
					PdfPTable p1 = new PdfPTable(1);
					p1.WidthPercentage = 100;
					p1.SpacingBefore = 3;
					// Leading 24 sets 24-point line spacing, and MinimumHeight keeps even an empty
					// comment box 60 points tall.
					PdfPCell p2 = new PdfPCell(new Paragraph(new Chunk(camp.Comment, fData)){Leading = 24});
					p2.MinimumHeight = 60;
					p2.VerticalAlignment = Element.ALIGN_TOP;
					p1.AddCell(p2);
					document.Add(p1);
				}
				
				// Chiudo il documento e il writer, e continuo l'esecuzione del codice
				document.Close();
				// The document must be closed and flushed before the printer or browser opens the
				// file.
				writer.Close();
				fs.Close();
				// Rimuovo tutti i png temporanei
				DirectoryInfo td = new DirectoryInfo(Configuration.PathTemporaryFile);
				FileInfo[] Files = td.GetFiles("*.png"); //Getting PNG files
				foreach (FileInfo file in Files)
				{
					try
					{
						file.Delete();
					}
					catch {}
				}
				// Se è già presente il path alla stampate e la stampa è richiesta stampo il pdf
				if (print && !export)
				{
					// Printing uses the shell "PrintTo" verb with the chosen printer's name, so
					// the program registered for PDF files does the printing. The process is
					// started once per requested copy.
					System.Windows.Forms.PrintDialog Printer = new System.Windows.Forms.PrintDialog();
					Printer.AllowSelection = false;
					Printer.AllowSomePages = false;
					Printer.AllowPrintToFile = false;
					Printer.AllowCurrentPage = false;
					if (Printer.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
						System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo();
						info.Verb = "PrintTo";
						info.WindowStyle  = System.Diagnostics.ProcessWindowStyle.Hidden;
						// This is the file just written, because the print and preview callers
						// pass Configuration.PathTemporaryFile as path.
						info.FileName = Configuration.PathTemporaryFile + "tmp.pdf";
						info.UseShellExecute = true;
						info.Arguments = "\"" + Printer.PrinterSettings.PrinterName + "\"";
						System.Diagnostics.Process printing = new System.Diagnostics.Process();
						printing.StartInfo = info;
						for (int x = 0; x < Printer.PrinterSettings.Copies; x += 1)
						{
							printing.Start();
						}
					}
				}
				// Altrimenti se è già presente un canvas in cui stampare il pdf lo stampo lì
				else if (!export)
				{
					// The preview hosts the temporary PDF in a WebBrowser control as the window's
					// content; preview must not be null on this branch.
					System.Windows.Controls.WebBrowser webView = new System.Windows.Controls.WebBrowser();
					webView.Source = new Uri(Configuration.PathTemporaryFile + "tmp.pdf");
					preview.Content = webView;
					preview.Show();
				}
			}
		}
		catch (Exception ex)
		{
			Log.PendingError(ex);
		}
	}
	
	/// <summary>
	/// Per ogni campagna, se sono presenti periodi calcolo l'indice di confinamento e lo restituisco alla fine della funzione
	/// Il calcolo è eseguito in base al Decreto 2012, scaricabile: http://www.gazzettaufficiale.it/eli/gu/2012/12/14/291/sg/pdf
	/// </summary>
	/// <param name="campaign">Campaign.</param>
	private static string CalculateConfinementIndex(FileCO2.CampaignInfo campaign)
	{
		// Pools the readings of all periods, counting each timestamp once even when periods
		// overlap. It then scores the share of readings from 1000 to 1700 (f1) and above 1700
		// (f2).
		try
		{
			// Variabili principali
			double coefk = 2.5 / Math.Log10(2);
			List<Measurement> measurements = new List<Measurement>();
			for (int i = 0; i < campaign.Periods.Count; i+=1)
			{
				// The two entries of each period bound the range passed to GetMeasurements.
				List<Measurement> measTemp = FileCO2.GetMeasurements(campaign.Path, campaign.Periods[i][0], campaign.Periods[i][1]);
				for (int y = 0; y < measTemp.Count; y+=1)
				{
					// A reading is kept only if no earlier one has the same Date; this scans the
					// whole pooled list for each reading.
					if (measurements.Count == 0 || measurements.SingleOrDefault(m => m.Date == measTemp[y].Date) == null)
					{
						measurements.Add(measTemp[y]);
					}
				}
			}
			// Both fractions share the pooled count as their denominator. With no readings they
			// are 0/0, which in double arithmetic is NaN rather than an exception.
			double f1 = (double)measurements.Where(meas => meas.CO2 >= 1000 && meas.CO2 <= 1700).Count() / (double)measurements.Count;
			double f2 = (double)measurements.Where(meas => meas.CO2 > 1700).Count() / (double)measurements.Count;
			// With 100 readings, 20 between 1000 and 1700 and 10 above: f1 = 0.2, f2 = 0.1,
			// log10(1.5) ≈ 0.176, times 2.5 / log10(2) ≈ 8.305 gives ≈ 1.46, rounded to 1. All
			// readings above 1700 give log10(4) = 2·log10(2), so the top score is exactly 5.
			double ci = Math.Round(coefk * Math.Log10((1 + f1 + 3 * f2)));
			// Math.Round has already produced a whole number, rounding halves to even (2.5 gives
			// 2), so "0.##" prints no decimals.
			return ci.ToString("0.##");
		}
		catch (Exception ex)
		{
			// The failure is logged, and the report shows an empty result.
			Log.PendingError(ex);
			return "";
		}
	}
}
