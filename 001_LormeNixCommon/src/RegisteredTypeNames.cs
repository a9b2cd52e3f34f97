/*
 * Each constant's value equals its own identifier, giving fixed name keys for two editor
 * controllers.
 */
namespace LormeNix.Common
{
    public class RegisteredTypeNames
    {
		public const string ConnectionEditorController = "ConnectionEditorController";
    	public const string SelectEditorController = "SelectEditorController";
	}
}
