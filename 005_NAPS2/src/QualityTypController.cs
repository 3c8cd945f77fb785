/*
 * Maps each of the four QualityTyp steps to a fixed quality number: 100, 80, 70 or 50. Any other
 * value throws ArgumentOutOfRangeException.
 */
using System;

namespace NAPS2
{
	public static class QualityTypController
	{
		public static long GetQualityOfEnum(QualityTyp enumuration)
		{
			switch (enumuration)
			{
				case QualityTyp.QualityStepOne:
					return 100;
				case QualityTyp.QualityStepTwo:
					return 80;
				case QualityTyp.QualityStepThree:
					return 70;
				case QualityTyp.QualityStepFour:
					return 50;
				default:
					throw new ArgumentOutOfRangeException("enumuration");
			}
		}
	}
}
