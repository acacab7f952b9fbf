/*
 * Chooses whether folders are persisted: NotPersisted or Persisted.
 */
namespace Xceed.Zip
{
	public enum FolderPersistence
	{
		NotPersisted,
		Persisted
	}
}
