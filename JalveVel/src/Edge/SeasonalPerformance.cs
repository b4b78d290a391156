using System;
using System.Collections.Generic;
using System.Linq;

using JalveVel.Edge.Scripting;
using JalveVel.Edge.Scripting.DataProvider;


namespace JalveVel.Edge
{
	/// <summary>
	/// One bar of price data as used by the seasonal slices.
	/// </summary>
	public class SeasonalData
	{
		public DateTime Date;
		public double Open;
		public double High;
		public double Low;
		public double Close;
		public double Volume;
		public double PriorClose;
	}


	/// <summary>
	/// The bars of one year that fall between <see cref="BeginDate"/> and <see cref="EndDate"/>.
	/// </summary>
	public class SeasonalSlice
	{
		public DateTime BeginDate;
		public DateTime EndDate;
		public List<SeasonalData> Data;

		public SeasonalSlice()
		{
			Data = new List<SeasonalData>();
		}

		/// <summary>
		/// Both ends are inclusive.
		/// </summary>
		public bool IsForDate(DateTime date) => BeginDate <= date && date <= EndDate;

		public void AddData(SeasonalData data)
		{
			Data.Add(data);
		}
	}


	/// <summary>
	/// A set of yearly slices and the statistics of their price changes.
	/// </summary>
	public class SeasonalSlicer
	{
		public double Avg;
		public double NumUp;
		public double NumDn;
		public double NumSlices;

		protected List<SeasonalSlice> slices;

		public SeasonalSlicer()
		{
			slices = new List<SeasonalSlice>();
		}

		/// <summary>
		/// Adds the bar to the first slice that covers its date, if any.
		/// </summary>
		public void AddData(SeasonalData data)
		{
			// Only the first matching slice gets the bar, so overlapping slices would lose data.
			var slice = slices.FirstOrDefault(s => s.IsForDate(data.Date));

			slice?.AddData(data);
		}

		/// <summary>
		/// Counts the slices with data, those that rose and those that fell, and averages their changes from the prior close to the last close.
		/// </summary>
		public void ExtractSliceInfo()
		{
			var changes = new List<double>();

			foreach (var slice in slices)
			{
				if (slice.Data.Count == 0)
					continue;

				NumSlices++;

				var first = slice.Data[0];
				var last = slice.Data[slice.Data.Count - 1];
				// Measured from the close before the slice's first bar, so the first day's move is
				// counted.
				var change = (last.Close - first.PriorClose) / first.PriorClose;

				changes.Add(change);

				// A change of zero counts as up.
				if (change >= 0)
					NumUp++;
				else if (change < 0)
					NumDn++;
			}

			// Avg stays 0 when no slice has data.
			if (changes.Count > 0)
				Avg = changes.Average();
		}
	}


	/// <summary>
	/// Yearly slices that start on a given day and span a number of months.
	/// </summary>
	public class MonthSlicer : SeasonalSlicer
	{
		public MonthSlicer(int month, int day, int monthSpan, List<DateTime> dates)
		{
			buildMonthSlices(month, day, monthSpan, dates);
		}

		void buildMonthSlices(int month, int day, int monthSpan, List<DateTime> dates)
		{
			// dates must be non-empty and in ascending order.
			var firstDate = dates[0];
			var lastDate = dates[dates.Count - 1];

			for (var year = firstDate.Year; year <= lastDate.Year; year++)
			{
				var slice = new SeasonalSlice();

				// A Feb 29 start moves to Mar 1 in years that are not leap years.
				slice.BeginDate = month == 2 && day == 29 && !DateTime.IsLeapYear(year) ? new DateTime(year, 3, 1) : new DateTime(year, month, day);
				// A one-month span from Jan 1 ends Jan 31.
				slice.EndDate = slice.BeginDate.AddMonths(monthSpan).AddDays(-1);

				// a first or last slice that the data cover only in part is left out
				if (year == firstDate.Year && slice.IsForDate(firstDate) && (firstDate - slice.BeginDate).Days > 4)
					continue;

				if (slice.IsForDate(lastDate) && (slice.EndDate - lastDate).Days > 4)
					continue;

				slices.Add(slice);
			}
		}
	}


	/// <summary>
	/// Yearly slices that start on a given day and span a number of weeks.
	/// </summary>
	public class WeekSlicer : SeasonalSlicer
	{
		public WeekSlicer(int month, int day, int weekSpan, List<DateTime> dates)
		{
			buildWeekSlices(month, day, weekSpan, dates);
		}

		void buildWeekSlices(int month, int day, int weekSpan, List<DateTime> dates)
		{
			var firstDate = dates[0];
			var lastDate = dates[dates.Count - 1];

			for (var year = firstDate.Year; year <= lastDate.Year; year++)
			{
				var slice = new SeasonalSlice();

				slice.BeginDate = month == 2 && day == 29 && !DateTime.IsLeapYear(year) ? new DateTime(year, 3, 1) : new DateTime(year, month, day);
				// A two-week span from Mar 3 ends Mar 16.
				slice.EndDate = slice.BeginDate.AddDays(weekSpan * 7).AddDays(-1);

				// a first or last slice that the data cover only in part is left out
				if (year == firstDate.Year && slice.IsForDate(firstDate) && (firstDate - slice.BeginDate).Days > 4)
					continue;

				if (year == lastDate.Year && slice.IsForDate(lastDate) && (slice.EndDate - lastDate).Days > 4)
					continue;

				slices.Add(slice);
			}
		}
	}


	/// <summary>
	/// Seasonal performance of a price series, sliced by calendar period.
	/// </summary>
	public class SeasonalPerformance
	{
		/// <summary>
		/// One slicer per calendar month, each slice starting on the first of that month and spanning <paramref name="numMonths"/> months.
		/// </summary>
		public static List<MonthSlicer> SliceDataMonthly(FormulaData open, FormulaData high, FormulaData low, FormulaData close, FormulaData volume, IDataProvider idp, int numMonths)
		{
			var slicers = new List<MonthSlicer>();

			// The price series must line up one for one with the dates, or no slicers are
			// returned.
			if (close.Length == 0 || close.Length != idp.Count)
				return slicers;

			var dates = Array.ConvertAll(idp["DATE"], datenum => DateTime.FromOADate(datenum)).ToList();

			for (var month = 1; month <= 12; month++)
				slicers.Add(new MonthSlicer(month, 1, numMonths, dates));

			for (var i = 0; i < close.Length; i++)
			{
				var data = new SeasonalData
				{
					Date = dates[i],
					Open = open[i],
					High = high[i],
					Low = low[i],
					Close = close[i],
					Volume = volume[i],
					PriorClose = i == 0 ? close[i] : close[i - 1]
				};

				foreach (var slicer in slicers)
					slicer.AddData(data);
			}

			foreach (var slicer in slicers)
				slicer.ExtractSliceInfo();

			return slicers;
		}

		/// <summary>
		/// Slicers starting on the day after the last bar: one spanning two weeks, then ones spanning one to six months.
		/// </summary>
		public static List<SeasonalSlicer> SliceDataTomorrow(FormulaData open, FormulaData high, FormulaData low, FormulaData close, FormulaData volume, IDataProvider idp)
		{
			var slicers = new List<SeasonalSlicer>();

			if (close.Length == 0 || close.Length != idp.Count)
				return slicers;

			var dates = Array.ConvertAll(idp["DATE"], datenum => DateTime.FromOADate(datenum)).ToList();
			// Slices start on the calendar day after the last bar, even when that day is not a
			// trading day.
			var tomorrow = dates[dates.Count - 1].AddDays(1);

			slicers.Add(new WeekSlicer(tomorrow.Month, tomorrow.Day, 2, dates));

			for (var months = 1; months <= 6; months++)
				slicers.Add(new MonthSlicer(tomorrow.Month, tomorrow.Day, months, dates));

			for (var i = 0; i < close.Length; i++)
			{
				var data = new SeasonalData
				{
					Date = dates[i],
					Open = open[i],
					High = high[i],
					Low = low[i],
					Close = close[i],
					Volume = volume[i],
					PriorClose = i == 0 ? close[i] : close[i - 1]
				};

				foreach (var slicer in slicers)
					slicer.AddData(data);
			}

			foreach (var slicer in slicers)
				slicer.ExtractSliceInfo();

			return slicers;
		}
	}
}
