/*
 * Extension methods that run exactly one of three callbacks, chosen by the ExternAppKey value. The
 * Action overload runs the callback for its side effects, and the Func overload returns that
 * callback's result. Both throw ArgumentOutOfRangeException for any value other than None,
 * AkuWinOffice or DocFarm, and the callbacks that are not chosen never run.
 */
using System;

namespace NAPS2.TalderexInterface
{
	public static class ExternAppKeyExtension
	{
		public static void Switch(this ExternAppKey appKey, 
			Action noneAction,
			Action akuWinOfficeAction,
			Action docFarmAction)
		{
			switch (appKey)
			{
				case ExternAppKey.None:
					noneAction();
					return;
				case ExternAppKey.AkuWinOffice:
					akuWinOfficeAction();
					return;
				case ExternAppKey.DocFarm:
					docFarmAction();
					return;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}
		
		public static T Switch<T>(this ExternAppKey appKey,
			Func<T> noneFunc,
			Func<T> akuWinOfficeFunc, 
			Func<T> docFarmFunc)
		{
			switch (appKey)
			{
				case ExternAppKey.None:
					return noneFunc();
				case ExternAppKey.AkuWinOffice:
					return akuWinOfficeFunc();
				case ExternAppKey.DocFarm:
					return docFarmFunc();
				default:
					throw new ArgumentOutOfRangeException();
			}
		}
	}
}
