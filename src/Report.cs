/*
 * Carries the parameters of a single report as a plain mutable object: each public property reads
 * and writes its own private backing field with no validation, conversion or side effects, so
 * whatever a caller assigns, including null strings, is returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Ink;
using Microsoft.Win32;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Windows.Documents;

/// <summary>
/// No constructor is declared, so a new instance starts with null strings, a null image and a null
/// period list, zero sizes, false flags and DateTime.MinValue for every date until callers assign
/// them.
/// </summary>
public class Report {
    #region Variables

    private string _FileName;
    private string _FilePath;
    private string _CampaignName;
    private ImageSource _Image;
    private int _Width;
    private int _Height;
    private string _Operator;
    private string _Place;
    private DateTime _StartDate;
    private DateTime _EndDate;
    private string _SeriesNumber;
    private string _Comments;
    /// <summary>
    /// The two flags are independent booleans; nothing here ties PeriodSelection to
    /// StartDatePeriod, EndDatePeriod or Periods, so code reading the period values has to check
    /// the flag itself.
    /// </summary>
    private bool _ConfinementIndex;
    private bool _PeriodSelection;
    private DateTime _StartDatePeriod;
    private DateTime _EndDatePeriod;
    /// <summary>
    /// Each list entry is a DateTime array whose length this class does not fix; the list is null
    /// until set, and assigning it stores the caller's list reference rather than a copy.
    /// </summary>
    private List<DateTime[]> _Periods;

    #endregion

    #region Properties - Getter & Setter

    public string FileName { get { return _FileName; } set { _FileName = value; } }
    public string FilePath { get { return _FilePath; } set { _FilePath = value; } }
    public string CampaignName { get { return _CampaignName; } set { _CampaignName = value; } }
    public ImageSource Image { get { return _Image; } set { _Image = value; } }
    public int Width { get { return _Width; } set { _Width = value; } }
    public int Height { get { return _Height; } set { _Height = value; } }
    public string Operator { get { return _Operator; } set { _Operator = value; } }
    public string Place { get { return _Place; } set { _Place = value; } }
    public DateTime StartDate { get { return _StartDate; } set { _StartDate = value; } }
    public DateTime EndDate { get { return _EndDate; } set { _EndDate = value; } }
    public string SeriesNumber { get { return _SeriesNumber; } set { _SeriesNumber = value; } }
    public string Comments { get { return _Comments; } set { _Comments = value; } }
    public bool ConfinementIndex { get { return _ConfinementIndex; } set { _ConfinementIndex = value; } }
    public bool PeriodSelection { get { return _PeriodSelection; } set { _PeriodSelection = value; } }
    public DateTime StartDatePeriod { get { return _StartDatePeriod; } set { _StartDatePeriod = value; } }
    public DateTime EndDatePeriod { get { return _EndDatePeriod; } set { _EndDatePeriod = value; } }
    public List<DateTime[]> Periods { get { return _Periods; } set { _Periods = value; } }

    #endregion
}
