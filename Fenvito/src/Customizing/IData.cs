/*
 * Declares column-keyed value access: values are written as any object but read back as strings.
 */
namespace Fenvito.Customizing
{
	public interface IData
	{
		string GetValue(string column);
		void SetValue(string column, object value);
	}
}
