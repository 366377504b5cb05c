// Stands in for members of the document server's API (namespace MFilesAPI) that the AI assistant's
// search filters read: the grouping levels of a view (each groups the view's objects by an
// expression, or by conditions of its own), an object version set from an ID and a version, and
// whether objects of a type can have files.
namespace MFilesAPI
{
	public partial class ExpressionEx
	{
		public Expression Expression { get; set; } = new Expression();
		public SearchConditions Conditions { get; set; } = new SearchConditions();
	}

	public partial class ExpressionExClass : ExpressionEx { }

	public partial class ExpressionExes : ApiCollection<ExpressionEx> { }

	public partial class View
	{
		/// <summary>The grouping levels, 1-based as in the server's API.</summary>
		public ExpressionExes Levels { get; set; } = new ExpressionExes();
	}

	public partial class ObjVer
	{
		public void Set( ObjID objID, ObjVerVersion version ) { Type = objID.Type; ID = objID.ID; Version = version.Version; }
	}

	public partial class ObjType
	{
		private bool? canHaveFiles;

		/// <summary>Whether objects of the type can have files; unless set, only documents can.</summary>
		public bool CanHaveFiles
		{
			get { return canHaveFiles ?? ID == (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument; }
			set { canHaveFiles = value; }
		}
	}
}
