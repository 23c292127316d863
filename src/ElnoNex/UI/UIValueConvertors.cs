/*
 * WPF binding converters that turn bound values into forms the views can show, and turn them back
 * where that is supported. The numeric converters share one parameter format: an operator
 * character followed by a number, or values separated by SimpleMathConverter.paramsSeparator. The
 * colour converters all take either a Color or a PropertyInfo of type Color, and rely on Utils for
 * parsing colours and for the named-colour dictionaries. Failures are reported as
 * DependencyProperty.UnsetValue, or as Binding.DoNothing in the grid cell converter, rather than
 * as exceptions; the exceptions are the ConvertBack methods that throw.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

using UTILS;


namespace ElnoNex.UI
{
	#region Converter

	/// <summary>
	/// Builds a UILDimensions from a side length plus three clearances, which are read from the
	/// converter parameter or take the defaults 6, 1 and 4.
	/// </summary>
	[ValueConversion(typeof(double), typeof(UILDimensions))]
	public class SideToDimensionsConverter : IValueConverter
	{
		/// <summary>
		/// The value must be a boxed double for the cast to succeed. The side is truncated toward
		/// zero, so 12.7 becomes a side of 12.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is null)
				return DependencyProperty.UnsetValue;
			double side = (double)value;

			double[] coefficients = getCoefficients( parameter );

			return new UILDimensions( (int)side, coefficients[0], coefficients[1], coefficients[2] );
		}


		/// <summary>
		/// Only the side travels back; the clearances are dropped, because the forward conversion
		/// rebuilds them from the parameter.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			UILDimensions d = value as UILDimensions;
			if (d is null)
				return DependencyProperty.UnsetValue;
			return d.Side;
		}


		/// <summary>
		/// get defaults clearances from parameter until first error
		/// </summary>
		/// <param name="parameter">
		/// clearance
		/// [0]: top clearance 6
		/// [1]: right clearance 1
		/// [2]: bottom clearance 4
		/// </param>
		/// <returns>
		/// defaults
		/// </returns>
		protected static double[] getCoefficients(object parameter)
		{
			// These defaults are returned unchanged when the parameter is missing, blank or not a
			// string.
			double[] coefficients = new double[] {
				6.0, // top
				1.0, // right
				4.0  // bottom
			};

			string parameterAsString = parameter as string;
			if (!string.IsNullOrWhiteSpace( parameterAsString ))
			{
				// Splitting uses the same ';' separator as SimpleMathConverter, and empty entries
				// are discarded. So "5;;2" yields the entries "5" and "2", giving [5, 2, 4].
				string[] s = parameterAsString.Split(new char[] { SimpleMathConverter.paramsSeparator }
				                                    , StringSplitOptions.RemoveEmptyEntries );
				if (s != null)
				{
					double ds;
					int ic = 0;
					foreach (string d in s)
					{
						// TryParse here uses the current culture, unlike SimpleMathConverter's
						// operand. The first bad entry stops parsing and keeps what was read so
						// far: "5;x;3" gives [5, 1, 4].
						if (!double.TryParse( d, out ds ))
							break;
						coefficients[ic++] = ds;
						// Extra entries beyond three are ignored, so the index never goes past the
						// array.
						if (ic >= coefficients.Length)
							break;
					}
				}
			}

			return coefficients;
		}
	}





	/// <summary>
	/// Applies a single arithmetic step taken from the parameter, such as "*2" or "+ 10", and
	/// undoes it in ConvertBack.
	/// </summary>
	public class SimpleMathConverter : IValueConverter
	{
		public const char paramsSeparator = ';';

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is null)
				return DependencyProperty.UnsetValue;

			double item1 = 0.0d;
			try
			{
				item1 = System.Convert.ToDouble( value );
				if (double.IsNaN( item1 ) || double.IsInfinity( item1 ))
					return DependencyProperty.UnsetValue;
			}
			catch
			{
				return DependencyProperty.UnsetValue;
			}

			string parameterAsString = parameter as string;
			// Whitespace is removed first, so "* 2.5" and "*2.5" are treated alike.
			parameterAsString = parameterAsString != null ? Utils.RemoveWhiteSpaces( parameterAsString ) : null;
			// At least two characters are needed: one operator plus one digit of operand.
			if (string.IsNullOrEmpty( parameterAsString ) || parameterAsString.Length < 2)
				return DependencyProperty.UnsetValue;

			double item2 = 0.0d;
			try
			{
				// The operand is always parsed with the invariant culture, so it must use '.' as
				// the decimal point. For "--3" the operand is -3.
				item2 = System.Convert.ToDouble( parameterAsString.Substring( 1 ), CultureInfo.InvariantCulture );
			}
			catch
			{
				return DependencyProperty.UnsetValue;
			}

			// Example: value 10 with "/4" gives 2.5, and value 10 with "%4" gives 2. A zero
			// divisor for '/' or '%' falls through to UnsetValue, as does an unknown operator.
			switch (parameterAsString[0])
			{
				case '+': return item1 + item2;
				case '-': return item1 - item2;
				case '*': return item1 * item2;
				case '/': if (item2 != 0.0d) return item1 / item2; break;
				case '%': if (item2 != 0.0d) return item1 % item2; break;
			}
			return DependencyProperty.UnsetValue;
		}


		/// <summary>
		/// Each case applies the inverse of Convert's operation. With "*2", a target of 8 becomes
		/// 4, and with "+3", 8 becomes 5.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is null)
				return DependencyProperty.UnsetValue;

			double item1 = 0.0d;
			try
			{
				item1 = System.Convert.ToDouble( value );
				if (double.IsNaN( item1 ) || double.IsInfinity( item1 ))
					return DependencyProperty.UnsetValue;
			}
			catch
			{
				return DependencyProperty.UnsetValue;
			}

			string parameterAsString = parameter as string;
			parameterAsString = parameterAsString != null ? Utils.RemoveWhiteSpaces( parameterAsString ) : null;
			if (string.IsNullOrEmpty( parameterAsString ) || parameterAsString.Length < 2)
				return DependencyProperty.UnsetValue;

			double item2 = 0.0d;
			try
			{
				item2 = System.Convert.ToDouble( parameterAsString.Substring( 1 ), CultureInfo.InvariantCulture );
			}
			catch
			{
				return DependencyProperty.UnsetValue;
			}

			switch (parameterAsString[0])
			{
				case '+': return item1 - item2;
				case '-': return item1 + item2;
				// Undoing a multiplication by zero has no answer, so it falls through to
				// UnsetValue.
				case '*': if (item2 != 0.0d) return item1 / item2; break;
				case '/': return item1 * item2;
				// A remainder cannot be undone, so this case throws instead of returning
				// UnsetValue.
				case '%': throw new Exception( "SimpleMathConverter: ConvertBack is not implemented for %." );
			}
			return DependencyProperty.UnsetValue;
		}
	}





	/// <summary>
	/// Formats a colour as a hex string. Passing any non-null parameter omits the alpha byte.
	/// </summary>
	[ValueConversion(typeof(Color), typeof (string))]
	public class Color2StringConverter : IValueConverter
	{
		public object Convert( object value,
		                       Type targetType,
		                       object parameter,
		                       CultureInfo culture )
		{
			if (value is null)
				return DependencyProperty.UnsetValue;

			Color valueAsColor;
			if (value is Color c)
				valueAsColor = c;
			else
			{
				// A PropertyInfo is accepted only when its property type is Color. Its value is
				// read with the PropertyInfo itself as the target, which reflection ignores for
				// static properties.
				PropertyInfo pi = value as PropertyInfo;
				if (pi is null || pi.PropertyType != typeof( Color ))
					return DependencyProperty.UnsetValue;
				
				valueAsColor = (Color)pi.GetValue( value );
			}

			// Example: A=255, R=16, G=32, B=255 gives "#1020FF" with a parameter and "#FF1020FF"
			// without one.
			if (!(parameter is null))
				return $"#{valueAsColor.R:X2}{valueAsColor.G:X2}{valueAsColor.B:X2}";
			else
				return $"#{valueAsColor.A:X2}{valueAsColor.R:X2}{valueAsColor.G:X2}{valueAsColor.B:X2}";
		}


		public object ConvertBack( object value,
		                           Type targetType,
		                           object parameter,
		                           CultureInfo culture )
		{
			// Only an exact string type passes; parsing is left to Utils.GetColor, and a null
			// result means the text was not a colour.
			if (value?.GetType() != (typeof(string)))
				return DependencyProperty.UnsetValue;

			Color? converted = Utils.GetColor( (string)value );
			if (converted is null)
				return DependencyProperty.UnsetValue;
			return (Color)converted;
		}
	}





	/// <summary>
	/// Mirror of Color2StringConverter: parses in Convert and formats in ConvertBack, with the same
	/// parameter rule for dropping alpha.
	/// </summary>
	[ValueConversion( typeof( string ), typeof( Color ) )]
	public class String2ColorConverter : IValueConverter
    {
		public object Convert( object value,
		                       Type targetType,
		                       object parameter,
		                       CultureInfo culture )
		{
			if (value?.GetType() != (typeof(string)))
				return DependencyProperty.UnsetValue;

			Color? converted = Utils.GetColor( (string)value );
			if (converted is null)
				return DependencyProperty.UnsetValue;
			return (Color)converted;
		}

		public object ConvertBack( object value,
		                           Type targetType,
		                           object parameter,
		                           CultureInfo culture )
		{
			if (value is null)
				return DependencyProperty.UnsetValue;

			Color valueAsColor;
			if (value is Color c)
				valueAsColor = c;
			else
			{
				PropertyInfo pi = value as PropertyInfo;
				if (pi is null || pi.PropertyType != typeof(Color))
					return DependencyProperty.UnsetValue;

				valueAsColor = (Color)pi.GetValue( value );
			}

			if (!(parameter is null))
				return $"#{valueAsColor.R:X2}{valueAsColor.G:X2}{valueAsColor.B:X2}";
			else
				return $"#{valueAsColor.A:X2}{valueAsColor.R:X2}{valueAsColor.G:X2}{valueAsColor.B:X2}";
		}
	}





	/// <summary>
	/// Maps a colour to its named entry in Utils.dictionaryOfColors, using the string from
	/// Utils.GetString as the key.
	/// </summary>
	[ValueConversion( typeof( Color ), typeof( KeyValuePair<string, Color> ) )]
	public class Color2StringColorConverter : IValueConverter
	{
		public object Convert( object value,
		                       Type targetType,
		                       object parameter,
		                       CultureInfo culture )
		{
			if (value is null)
				return DependencyProperty.UnsetValue;

			Color valueAsColor;
			if (value is Color c)
				valueAsColor = c;
			else
			{
				PropertyInfo pi = value as PropertyInfo;
				if (pi is null || pi.PropertyType != typeof( Color ))
					return DependencyProperty.UnsetValue;

				valueAsColor = (Color)pi.GetValue( value );
			}

			string valueAsString = Utils.GetString( valueAsColor, true, true );

			if (string.IsNullOrWhiteSpace( valueAsString ))
				return DependencyProperty.UnsetValue;

			// The pair carries the dictionary's stored colour under that key, not the incoming
			// value. A colour whose key is not in the dictionary yields UnsetValue.
			if (Utils.dictionaryOfColors.ContainsKey( valueAsString ))
				return new KeyValuePair<string, Color>( valueAsString, Utils.dictionaryOfColors[valueAsString] );

			return DependencyProperty.UnsetValue;
		}


		public object ConvertBack( object value,
		                           Type targetType,
		                           object parameter,
		                           CultureInfo culture )
		{
			if (value is null)
				return DependencyProperty.UnsetValue;

			// A boxed KeyValuePair unboxes into the nullable; any other type gives null.
			KeyValuePair<string, Color>? valueAsKVP = value as KeyValuePair<string, Color>?;
			if (valueAsKVP is null)
				return DependencyProperty.UnsetValue;
			return ((KeyValuePair<string, Color>)valueAsKVP).Value;
		}
	}





	/// <summary>
	/// Same pair shape as Color2StringColorConverter, but the name is found by searching
	/// Utils.dictionaryOfSystemColors for an equal colour value.
	/// </summary>
	[ValueConversion( typeof( Color ), typeof( KeyValuePair<string, Color> ) )]
	public class Color2StringSystemColorConverter : IValueConverter
	{
		public object Convert( object value,
		                       Type targetType,
		                       object parameter,
		                       CultureInfo culture )
		{
			if (value is null)
				return DependencyProperty.UnsetValue;

			Color valueAsColor;
			if (value is Color c)
				valueAsColor = c;
			else
			{
				PropertyInfo pi = value as PropertyInfo;
				if (pi is null || pi.PropertyType != typeof( Color ))
					return DependencyProperty.UnsetValue;

				valueAsColor = (Color)pi.GetValue( value );
			}

			// When several names share one colour, the first in the dictionary's enumeration order
			// wins. No match gives null, which the next check turns into UnsetValue.
			string valueAsString = Utils.dictionaryOfSystemColors
			                            .Where( kvp => kvp.Value == valueAsColor )
			                            .Select( kvp => kvp.Key )
			                            .FirstOrDefault();
			
			if (string.IsNullOrWhiteSpace( valueAsString ))
				return DependencyProperty.UnsetValue;

			if (Utils.dictionaryOfSystemColors.ContainsKey( valueAsString ))
				return new KeyValuePair<string, Color>( valueAsString, Utils.dictionaryOfSystemColors[valueAsString] );

			return DependencyProperty.UnsetValue;
		}


		public object ConvertBack( object value,
		                           Type targetType,
		                           object parameter,
		                           CultureInfo culture )
		{
			if (value is null)
				return DependencyProperty.UnsetValue;

			KeyValuePair<string, Color>? valueAsKVP = value as KeyValuePair<string, Color>?;
			if (valueAsKVP is null)
				return DependencyProperty.UnsetValue;
			return ((KeyValuePair<string, Color>)valueAsKVP).Value;
		}
	}





	[ValueConversion( typeof( Color ), typeof( SolidColorBrush ) )]
	public class Color2SolidColorBrushConverter : IValueConverter
	{
		public object Convert( object value,
		                       Type targetType,
		                       object parameter,
		                       CultureInfo culture )
		{
			if (value is null)
				return DependencyProperty.UnsetValue;

			Color valueAsColor;
			if (value is Color c)
				valueAsColor = c;
			else
			{
				PropertyInfo pi = value as PropertyInfo;
				if (pi is null || pi.PropertyType != typeof( Color ))
					return DependencyProperty.UnsetValue;

				valueAsColor = (Color)pi.GetValue( value );
			}

			// A new brush is created on every call, so the target never shares a brush instance
			// with another binding.
			return new SolidColorBrush( valueAsColor );
		}


		public object ConvertBack( object value,
		                           Type targetType,
		                           object parameter,
		                           CultureInfo culture )
		{
			if (value is null)
				return DependencyProperty.UnsetValue;

			// Only a SolidColorBrush can give back a single colour; any other brush type yields
			// UnsetValue.
			SolidColorBrush valueAsSolidColorBrush = value as SolidColorBrush;

			if (valueAsSolidColorBrush is null)
				return DependencyProperty.UnsetValue;
			return valueAsSolidColorBrush.Color;
		}
	}





	[ValueConversion( typeof( SolidColorBrush ), typeof( Color ) )]
	public class SolidColorBrush2ColorConverter : IValueConverter
	{
		public object Convert( object value,
		                       Type targetType,
		                       object parameter,
		                       CultureInfo culture )
		{
			if (value is null)
				return DependencyProperty.UnsetValue;

			SolidColorBrush valueAsSolidColorBrush = value as SolidColorBrush;

			if (valueAsSolidColorBrush is null)
				return DependencyProperty.UnsetValue;
			return valueAsSolidColorBrush.Color;
		}


		public object ConvertBack( object value,
		                           Type targetType,
		                           object parameter,
		                           CultureInfo culture )
		{
			if (value is null)
				return DependencyProperty.UnsetValue;

			Color valueAsColor;
			if (value is Color c)
				valueAsColor = c;
			else
			{
				PropertyInfo pi = value as PropertyInfo;
				if (pi is null || pi.PropertyType != typeof( Color ))
					return DependencyProperty.UnsetValue;

				valueAsColor = (Color)pi.GetValue( value );
			}

			return new SolidColorBrush( valueAsColor );
		}
	}





	/// <summary>
	/// Shows an element only when the bound value's runtime type name appears in a comma-separated
	/// parameter list.
	/// </summary>
	[ValueConversion( typeof( object ), typeof( Visibility ) )]
	public class Object2VilsibiltyConverter : IValueConverter
	{
		public object Convert( object value,
		                       Type targetType,
		                       object parameter,
		                       CultureInfo culture )
		{
			string parameterAsString = parameter as string;
			if (value is null || parameterAsString is null || string.IsNullOrWhiteSpace( parameterAsString ))
				return Visibility.Collapsed;
			// Whitespace is removed before splitting, so "Int32, String" becomes the names "Int32"
			// and "String".
			parameterAsString = Utils.RemoveWhiteSpaces( parameterAsString );

			string[] parameters = parameterAsString.Split( new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries );
			if (parameters is null || parameters.Length < 1)
				return Visibility.Collapsed;

			// Type.Name is the short name, without namespace or generic arguments. The match below
			// is exact and case-sensitive, and a derived type does not match its base type's name.
			string type = value.GetType()?.Name;
			if (string.IsNullOrWhiteSpace( type ))
				return Visibility.Collapsed;

			// Example: value 5 with parameter "String,Int32" is Visible, and value 5.0 with the
			// same parameter is Collapsed.
			foreach (string param in parameters)
			{
				if (type == param)
					return Visibility.Visible;
			}
			return Visibility.Collapsed;
		}


		public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
		{
			throw new NotSupportedException();
		}
	}





	/// <summary>
	/// Maps true to Visible. The parameter string "N" inverts the mapping.
	/// </summary>
	[ValueConversion( typeof( bool ), typeof( Visibility ) )]
	public class Bool2VilsibiltyConverter : IValueConverter
	{
		#region public

		public object Convert( object value,
		                       Type targetType,
		                       object parameter,
		                       CultureInfo culture )
		{
			// Null and non-bool values both count as not true. So with "N", a null value shows the
			// element.
			bool? boolValue = value as bool?;
			// Only a parameter equal to the string "N" inverts; "n" or any other object leaves the
			// mapping as is.
			bool param = "N".Equals( parameter );

			if ((boolValue == true && !param) || (boolValue != true && param))
				return Visibility.Visible;

			return Visibility.Collapsed;
		}


		public object ConvertBack( object value,
		                           Type targetType,
		                           object parameter,
		                           CultureInfo culture )
		{
			Visibility? visibilityValue = value as Visibility?;
			bool param = "N".Equals( parameter );

			// Hidden and Collapsed are both treated as not visible, so either one returns false
			// when there is no "N".
			if ((visibilityValue == Visibility.Visible && !param)
			 || (visibilityValue != Visibility.Visible && param))
				return true;

			return false;
		}
		#endregion  // public
	}





	/// <summary>
	/// Combines exactly two bound values with the one operator character given as the parameter,
	/// for example [10, 4] with "-" gives 6.
	/// </summary>
	public class AoperBConverter : IMultiValueConverter
	{
		#region Methods

		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			if (values is null || values.Length != 2 || parameter is null)
				return DependencyProperty.UnsetValue;

			List<double> convertedItems = new List<double>();
			try
			{
				foreach (object o in values)
				{
					convertedItems.Add( System.Convert.ToDouble( o ) );
				}
			}
			catch
			{
				return DependencyProperty.UnsetValue;
			}
			if (convertedItems.Count != values.Length)
				return DependencyProperty.UnsetValue;

			string parameterAsString = parameter as string;
			parameterAsString = parameterAsString != null ? Utils.RemoveWhiteSpaces( parameterAsString ) : null;
			// After whitespace is removed the parameter must be one character, so "+1" or "++" are
			// rejected here.
			if (string.IsNullOrEmpty( parameterAsString ) || parameterAsString.Length != 1)
				return DependencyProperty.UnsetValue;

			switch (parameterAsString[0])
			{
				case '+': return convertedItems[0] + convertedItems[1];
				case '-': return convertedItems[0] - convertedItems[1];
				case '*': return convertedItems[0] * convertedItems[1];
				// A zero second value for '/' or '%' falls through to UnsetValue, as does any
				// unknown operator.
				case '/': if (convertedItems[1] != 0.0d) return convertedItems[0] / convertedItems[1]; break;
				case '%': if (convertedItems[1] != 0.0d) return convertedItems[0] % convertedItems[1]; break;
			}
			return DependencyProperty.UnsetValue;
		}


		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new Exception( "SimpleMathConverter: ConvertBack is not implemented." );
		}
		#endregion // Methods
	}





	/// <summary>
	/// Resolves a DataGrid cell to the value stored in its DataRowView row. A member of that value
	/// can optionally be read by the name given as the parameter.
	/// </summary>
	public class CellToItemConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			DataGridCellInfo cellInfo;

			// A DataGridCell is wrapped so both accepted input kinds go through the same
			// DataGridCellInfo path.
			if (value is DataGridCell cell)
			{
				cellInfo = new DataGridCellInfo( cell );
			}
			else
			{
				// Binding.DoNothing leaves the target's current value in place, unlike UnsetValue.
				if (value?.GetType() != (typeof(DataGridCellInfo)))
					return Binding.DoNothing;

				cellInfo = (DataGridCellInfo)value;
			}

			// if the row is going to be removed then skip
			if (!(cellInfo.Item is DataRowView rowView) || rowView.Row.RowState == DataRowState.Detached)
				return Binding.DoNothing;

			// column.DisplayIndex + 1 is needed to exclude ID column (which is not displayed).
			object valueValue = rowView.Row.ItemArray[cellInfo.Column.DisplayIndex + 1];

			// backing data was probably null
			// and display property of that column probably added null binding guard
			if (valueValue?.GetType() == (typeof(DBNull)))
				return null;

			// Without a display path the raw column value is returned as it is.
			string displayPath = parameter as string;
			if (displayPath is null)
				return valueValue;

			// try the properties
			PropertyInfo[] properties = valueValue.GetType().GetProperties( BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance );
			foreach (PropertyInfo p in properties)
			{
				if (p is null)
					continue;

				if (displayPath.Equals( p.Name ))
					return p.GetValue( valueValue );
			}

			// try the fields
			FieldInfo[] fields = valueValue.GetType().GetFields( BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance );
			foreach (FieldInfo f in fields)
			{
				if (f is null)
					continue;

				if (displayPath.Equals( f.Name ))
					return f.GetValue( valueValue );
			}

			// No member with that name was found on the cell value's type.
			return DependencyProperty.UnsetValue;
		}


		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}

	}

	#endregion // Converter
}
