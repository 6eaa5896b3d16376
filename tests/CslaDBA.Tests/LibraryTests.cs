/*
 * Exercises the runtime library that generated entities build on, then the database model that
 * drives generation. Person reads and writes its fields through an EntityData dictionary that
 * keeps original values, so the first test can follow change tracking down to the dictionaries.
 * The set tests check how editable and read-only sets respond to AddNew. The last two tests check
 * the model: saving and reloading a DatabaseDescriptor, how model-wide settings reach each table,
 * and the order in which a visitor sees tables, columns, commands and procedures.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using CslaDBA;
using Xunit;

namespace CslaDBA.Tests.Library
{
	// A hand-written entity in the shape the code generator gives CSLA entities.
	[Serializable]
	public class Person : BusinessEntity<Person>
	{
		/// <summary>
		/// These constants are the keys into EntityData, and they must match the row keys that
		/// Loaded puts in its Hashtable.
		/// </summary>
		public const string NameFieldName = "Name";
		public const string AgeFieldName = "Age";

		public Person() { }
		public Person(bool asChild) : base(asChild) { }

		public string Name
		{
			get { CanReadProperty(NameFieldName, true); return GetString(NameFieldName); }
			set
			{
				CanWriteProperty(NameFieldName, true);
				// SetValue returns true only when the stored value actually changes, so assigning
				// the current name again leaves the entity clean.
				if (SetValue(NameFieldName, value) == true)
					base.PropertyHasChanged(NameFieldName);
			}
		}

		/// <summary>
		/// There is no setter, and a DBNull in the row comes back as null from GetInt32, as the
		/// first test asserts.
		/// </summary>
		public int? Age { get { return GetInt32(AgeFieldName); } }
	}

	[Serializable]
	public class PersonSet : BusinessEntitySet<PersonSet, Person> { }

	[Serializable]
	public class PersonView : ReadOnlyBusinessEntity<PersonView> { }

	[Serializable]
	public class PersonViewSet : ReadOnlyBusinessEntitySet<PersonViewSet, PersonView> { }

	public class LibraryTests
	{
		/// <summary>
		/// Builds a Person as if it had been fetched: assigning a row to EntityData leaves it
		/// neither new nor dirty, and Age is DBNull to test the null mapping.
		/// </summary>
		static Person Loaded()
		{
			Hashtable row = new Hashtable();
			row["Name"] = "Ann";
			row["Age"] = DBNull.Value;
			Person p = new Person();
			p.EntityData = new EntityDTO(row);
			return p;
		}

		[Fact]
		public void EntitySettersTrackChangesInEntityData()
		{
			Person p = Loaded();
			Assert.False(p.IsNew);
			Assert.False(p.IsDirty);
			Assert.Null(p.Age);

			p.Name = "Ann";
			Assert.False(p.IsDirty);
			Assert.False(p.EntityData.HasChanged());

			p.Name = "Bob";
			Assert.True(p.IsDirty);
			Assert.True(p.EntityData.HasValueChanged("Name"));
			Assert.Equal("Bob", p.Name);
			// The original dictionary still holds the fetched value after the change.
			Assert.Equal("Ann", p.EntityData.OriginalDataDictionary["Name"]);

			// Clone gives an independent copy, so the later change to "Cy" does not reach it.
			EntityDTO copy = (EntityDTO)((EntityDTO)p.EntityData).Clone();
			p.Name = "Cy";
			Assert.Equal("Bob", copy.GetValue("Name"));

			// An entity fetched without a row has an empty change dictionary.
			EntityDTO empty = new EntityDTO();
			// With the dictionary cleared, SetValue on an absent key counts as a change.
			empty.DataDictionary.Clear();
			Assert.False(empty.HasChanged());
			Assert.True(empty.SetValue("Name", "Dan"));
			Assert.True(empty.HasValueChanged("Name"));
		}

		[Fact]
		public void FetchWithoutFetchCriteriaIsRefused()
		{
			// A plain object is not accepted as fetch criteria and is refused with
			// ArgumentException.
			Assert.Throws<ArgumentException>(() => Csla.DataPortal.Fetch<Person>(new object()));
		}

		[Fact]
		public void EditableSetAddNewCreatesNewChildEntity()
		{
			PersonSet set = new PersonSet();
			// AddNew creates the entity and appends it to the set, which makes the set dirty, and
			// the new entity cannot be saved on its own.
			Person p = (Person)((IBindingList)set).AddNew();

			Assert.Same(p, set[0]);
			Assert.True(p.IsNew);
			Assert.True(set.IsDirty);
			Assert.Throws<NotSupportedException>(() => ((IBusinessEntity)p).Save());
		}

		[Fact]
		public void ReadOnlySetRefusesAddOutsideTheDataPortal()
		{
			PersonViewSet set = new PersonViewSet();
			// A read-only set reports IsReadOnly, refuses AddNew and stays empty.
			Assert.True(((IList)set).IsReadOnly);
			Assert.Throws<NotSupportedException>(() => ((IBindingList)set).AddNew());
			Assert.Empty(set);
		}

		[Fact]
		public void DatabaseDescriptorSaveLoadRoundTripAndDirtyFlags()
		{
			// A fresh temp folder per run keeps runs apart, and the finally block deletes it.
			string folder = Path.Combine(Path.GetTempPath(), "csladba-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			try
			{
				DatabaseDescriptor db = new DatabaseDescriptor();
				db.RootNamespace = "Shop.Entities";
				db.FolderPath = folder;
				TableDescriptor table = new TableDescriptor("Orders", db);
				db.TableDescriptors.Add(table);
				db.HasPropertyChangeEvents = true;
				Assert.True(db.IsDirty);
				// a subscriber such as a form is not serialized with the model
				int changes = 0;
				// Both handlers close over a local, and Save must still succeed with them
				// attached.
				db.PropertyChanged += (s, e) => changes++;
				table.PropertyChanged += (s, e) => changes++;

				db.Save();
				Assert.False(db.IsDirty);
				// Save names the file after RootNamespace with an .orm extension inside
				// FolderPath.
				string file = Path.Combine(folder, "Shop.Entities.orm");

				// Both Load overloads must give a clean model equal to the saved one.
				DatabaseDescriptor fromFile = DatabaseDescriptor.Load(file);
				DatabaseDescriptor fromBytes = DatabaseDescriptor.Load(File.ReadAllBytes(file));
				foreach (DatabaseDescriptor loaded in new[] { fromFile, fromBytes })
				{
					Assert.False(loaded.IsDirty);
					Assert.Equal("Shop.Entities", loaded.RootNamespace);
					Assert.True(loaded.HasPropertyChangeEvents);
					Assert.Equal("Orders", loaded.TableDescriptors[0].Name);
				}
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		/// <summary>
		/// Records each visit as text so the test can compare the whole visiting order at once.
		/// </summary>
		class Names : DatabaseDescriptorVisitor
		{
			public string Visited = "";
			public override void VisitTable(TableDescriptor table) { Visited += "table " + table.Name + "; "; }
			public override void VisitColumn(ColumnDescriptor column) { Visited += "column " + column.Name + "; "; }
			public override void VisitSqlCmd(SqlCommandDescriptor sql) { Visited += "command " + sql.Name + "; "; }
			public override void VisitSproc(StoredProcedureDescriptor sp) { Visited += "procedure " + sp.Name + "; "; }
		}

		[Fact]
		public void ModelSettingsReachEveryTableAndTheVisitorSeesEveryPart()
		{
			DatabaseDescriptor db = new DatabaseDescriptor();
			TableDescriptor table = new TableDescriptor("Orders", db);
			table.TableType = TableDescriptor.TType.Table;
			ColumnDescriptor id = new ColumnDescriptor(table);
			id.Name = "Id";
			table.ColumnDescriptors.Add(id);
			Assert.False(id.IsAliased);
			id.EntityPropertyName = "OrderId";
			// IsAliased turns true once an EntityPropertyName is set.
			Assert.True(id.IsAliased);
			// as the property grid creates it
			new TableDescriptor().Name = "Loose";
			TableDescriptor view = new TableDescriptor("OrderView", db);
			view.TableType = TableDescriptor.TType.View;
			db.TableDescriptors.Add(table);
			db.TableDescriptors.Add(view);
			SqlCommandDescriptor recent = new SqlCommandDescriptor("Recent", db);
			ColumnDescriptor total = new ColumnDescriptor(recent);
			total.Name = "Total";
			recent.ColumnDescriptors.Add(total);
			db.SqlCommandDescriptors.Add(recent);
			db.StoredProcedureDescriptors.Add(new StoredProcedureDescriptor("GetTotal", db));

			// IncludeAllTables set to false reaches every table, views included.
			db.IncludeAllTables = false;
			Assert.False(table.IncludeInModel || view.IncludeInModel);
			// The default set base class reaches Table-type descriptors only, so the view keeps
			// BusinessEntitySet.
			db.EntitySetDefaultBaseClass = TableDescriptor.EntitySetBaseClassType.EditableRootBusinessEntitySet;
			Assert.Equal(TableDescriptor.EntitySetBaseClassType.EditableRootBusinessEntitySet, table.EntitySetBaseClass);
			Assert.Equal(TableDescriptor.EntitySetBaseClassType.BusinessEntitySet, view.EntitySetBaseClass);

			Names names = new Names();
			db.Process(names);
			// All tables are visited first, then table columns, then each command followed by its
			// columns, then procedures.
			Assert.Equal("table Orders; table OrderView; column Id; command Recent; column Total; procedure GetTotal; ", names.Visited);
		}
	}
}
