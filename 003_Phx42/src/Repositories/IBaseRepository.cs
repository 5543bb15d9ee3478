/*
 * Generic store for models that have a parameterless constructor: fetch all of them, or insert or
 * update one.
 */
namespace Phx42.Repositories
{
    public interface IBaseRepository<TModel> where TModel : new()
    {
        TModel[] GetAll();
        void InsertOrUpdate(TModel model);
    }
}
