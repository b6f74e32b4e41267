/*
 * Supplies a fixed nine-entry virtual list of date filters for the Media Center UI. DateList
 * builds each entry when asked for it and returns it through the callback as a DateListData, whose
 * read-only properties the markup binds to. Each entry carries a DateCode such as D:3, D:2weeks or
 * D:1month.
 */
using System;

using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;

using TunerFreeMCECore;

namespace TunerFreeMCE
	{
	public class DateList : VirtualList
		{
		public DateList()
			: base()
			{
			base.VisualReleaseBehavior = ReleaseBehavior.Dispose;
			base.EnableSlowDataRequests = false;
			// Count fixes the list at nine items, so OnRequestItem must produce an entry for every
			// index from 0 to 8.
			base.Count = 9;
			}

		protected override void
			 OnRequestItem(int index, ItemRequestCallback callback)
			{
			DateListData vli = new DateListData(this);
			string day = "";
			string datestring = "";
			string date = "";
			string code = "";

			if (index < 7)
				{
				DateTime queryDate = DateTime.Now.AddDays(-1 * index);
				if (index == 0)
					day = "Today";
				else if (index == 1)
					day = "Yesterday";
				else
					day = queryDate.ToString("dddd");

				code = "D:" + index.ToString();
				// The %d pattern gives the day without a leading zero, so the suffix tests match
				// strings such as 1 or 21; 11, 12 and 13 fall through to th, giving for example
				// 12th March.
				date = queryDate.ToString("%d");
				if ((date.Equals("1")) || (date.Equals("21")) || (date.Equals("31")))
					datestring = date + "st " + queryDate.ToString("MMMM");
				else if ((date.Equals("2")) || (date.Equals("22")))
					datestring = date + "nd " + queryDate.ToString("MMMM");
				else if ((date.Equals("3")) || (date.Equals("23")))
					datestring = date + "rd " + queryDate.ToString("MMMM");
				else
					datestring = date + "th " + queryDate.ToString("MMMM");
				}
			else if (index == 7)
				{
				day = "2 Weeks Ago";
				code = "D:2weeks";
				}
			else if (index == 8)
				{
				day = "1 Month Ago";
				code = "D:1month";
				}

			
			// The ordinal string goes into the month slot, so Month reads like 21st March while
			// Date holds only 21; for indices 7 and 8 both stay empty.
			vli.setItem(day, date, datestring, code);

			callback(this, index, vli);
			}

		}

	public class DateListData : ModelItem
		{
		private string _day;
		private string _month;
		private string _date;
		private string _code;

		public DateListData(IModelItem owner)
			: base(owner)
			{
			}

		public void setItem(string day, string date, string month, string dateCode)
			{
			_day = day;
			_date = date;
			_month = month;
			_code = dateCode;
			}

		public string Day
			{
			get
				{
				return _day;
				}
			}


		public string Date
			{
			get
				{
				return _date;
				}
			}

		public string Month
			{
			get
				{
				return _month;
				}
			}

		public string DateCode
		{
			get
				{
				return _code;
				}
		}

		protected override void Dispose(bool disposing)
			{
			base.Dispose(disposing);
			// Fields are cleared only on explicit disposal, after the base class has run its own
			// Dispose.
			if (disposing)
				{
				if (_day != null)
					{
					_day = null;
					}
				if (_month != null)
					{
					_month = null;
					}
				if (_date != null)
					{
					_date = null;
					}
				if (_code != null)
					{
					_code = null;
					}
				}
			}


		}

	}
