/*
 * Records the Entity Framework Core model as the migrations tooling last saw it: thirteen
 * entities, each keyed by a string "id" and mapped to its own table, with column lengths and
 * nullability. When a new migration is added, the tooling compares the current model built from
 * MyContext against this snapshot and writes only the difference. Because of that comparison, this
 * file must describe exactly the state left by the latest migration. Editing it by hand makes the
 * next migration add, drop or alter columns that the database does not actually have.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.Internal;
using Models;

namespace icenter.Migrations
{
    /// <summary>
    /// The attribute ties the snapshot to MyContext, so the migrations tooling picks it up for that
    /// context and no other.
    /// </summary>
    [DbContext(typeof(MyContext))]
    internal class MyContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Builds the model entirely from string names and generic Property calls rather than from
        /// the entity classes. This lets the snapshot still compile and compare after a model class
        /// is renamed or removed. Nothing here runs against the database; it only produces
        /// metadata.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            // The first annotation sets MySQL identity columns as the model-wide default for
            // generated values, but it only matters for numeric keys, and every key below is a
            // string. The second records which EF Core tools build wrote this snapshot.
            modelBuilder
                .HasAnnotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn)
                .HasAnnotation("ProductVersion", "2.0.1-rtm-125");

            modelBuilder.Entity("Models.Account", b =>
                {
                    // Every entity declares a string "id" key generated on add, so EF Core can
                    // supply a value when an entity is added with no id. The 50-character limit
                    // bounds whatever value ends up stored.
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("account")
                        .HasMaxLength(30);

                    // Non-nullable CLR types such as long and int become NOT NULL columns without
                    // any IsRequired call. A string property without IsRequired, like "account"
                    // above, maps to a nullable column.
                    b.Property<long>("create");

                    b.Property<string>("dinguserid")
                        .HasMaxLength(50);

                    b.Property<string>("email")
                        .HasMaxLength(30);

                    b.Property<string>("jobnumber")
                        .HasMaxLength(30);

                    b.Property<string>("name")
                        .HasMaxLength(30);

                    b.Property<string>("orgemail")
                        .HasMaxLength(30);

                    b.Property<string>("password")
                        .HasMaxLength(50);

                    b.Property<string>("position")
                        .HasMaxLength(30);

                    b.Property<string>("role")
                        .HasMaxLength(50);

                    // IsRequired makes "sid" NOT NULL for Account. Logs declares a "sid" of the
                    // same length without IsRequired, so the same name can be null there.
                    b.Property<string>("sid")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<int>("state");

                    b.Property<string>("tel")
                        .HasMaxLength(30);

                    // "wkey" appears on all thirteen entities with the same shape: required and at
                    // most 15 characters. Changing it in one model class only produces a migration
                    // for that one table, so the tables drift apart unless each class is changed.
                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(15);

                    b.Property<string>("wxopenid")
                        .HasMaxLength(50);

                    // HasKey makes "id" the primary key. Each ToTable call then names the table
                    // after the entity's short class name, for example "Models.Account" maps to
                    // table "Account".
                    b.HasKey("id");

                    b.ToTable("Account");
                });

            modelBuilder.Entity("Models.App", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    // App and AppMenu both store "app" as a required 50-character string. Nothing
                    // in this model declares a relationship or foreign key between them, so the
                    // database does not enforce that the two match.
                    b.Property<string>("app")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("host")
                        .HasMaxLength(50);

                    b.Property<int>("https");

                    b.Property<string>("name")
                        .HasMaxLength(30);

                    b.Property<int>("sort");

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(15);

                    b.HasKey("id");

                    b.ToTable("App");
                });

            modelBuilder.Entity("Models.AppMenu", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("app")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("appto")
                        .HasMaxLength(50);

                    b.Property<string>("code")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("icon")
                        .HasMaxLength(50);

                    b.Property<string>("link")
                        .HasMaxLength(50);

                    b.Property<string>("name")
                        .HasMaxLength(30);

                    b.Property<string>("parent")
                        .HasMaxLength(50);

                    // "authority" is required and allowed 100 characters, twice the length of the
                    // other required strings on AppMenu.
                    b.Property<string>("authority")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<int>("sort");

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(15);

                    b.HasKey("id");

                    b.ToTable("AppMenu");
                });

            modelBuilder.Entity("Models.Authority", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("app")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("code")
                        .IsRequired()
                        .HasMaxLength(50);

                    // Authority and Enum give "description" 300 characters, while Setting allows
                    // 500 for a field with the same name.
                    b.Property<string>("description")
                        .HasMaxLength(300);

                    b.Property<string>("name")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<int>("type");

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(15);

                    b.HasKey("id");

                    b.ToTable("Authority");
                });

            modelBuilder.Entity("Models.Enum", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("app")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("description")
                        .HasMaxLength(300);

                    // In Enum, "key" and "label" are both required, while "parent" may be null.
                    b.Property<string>("key")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("label")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("parent")
                        .HasMaxLength(50);

                    b.Property<int>("sort");

                    b.Property<int>("state");

                    b.Property<int>("system");

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(15);

                    b.HasKey("id");

                    b.ToTable("Enum");
                });

            modelBuilder.Entity("Models.Label", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    // Label holds only required strings besides its key. Adding a row therefore
                    // needs "key", "label" and "wkey" all set, or the insert fails on NOT NULL.
                    b.Property<string>("key")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("label")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(15);

                    b.HasKey("id");

                    b.ToTable("Label");
                });

            modelBuilder.Entity("Models.Logs", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    // Every Logs column except "id" and "wkey" is optional. "comments" is the
                    // longest at 500 characters.
                    b.Property<string>("clientip")
                        .HasMaxLength(50);

                    b.Property<string>("comments")
                        .HasMaxLength(500);

                    b.Property<string>("key")
                        .HasMaxLength(50);

                    b.Property<string>("method")
                        .HasMaxLength(50);

                    b.Property<string>("model")
                        .HasMaxLength(50);

                    b.Property<string>("organ")
                        .HasMaxLength(50);

                    b.Property<string>("sid")
                        .HasMaxLength(50);

                    // Logs stores "time" as a string of up to 50 characters. Account, Organ,
                    // OrganRole, Roles and User store "create" as a long instead, so the two kinds
                    // of value cannot be compared or sorted together without a conversion.
                    b.Property<string>("time")
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(15);

                    b.HasKey("id");

                    b.ToTable("Logs");
                });

            modelBuilder.Entity("Models.Organ", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<long>("create");

                    b.Property<string>("fullname")
                        .HasMaxLength(100);

                    // In Organ, "name" is required and capped at 30 characters, while "fullname"
                    // may be null and runs to 100.
                    b.Property<string>("name")
                        .IsRequired()
                        .HasMaxLength(30);

                    b.Property<int>("sort");

                    b.Property<int>("state");

                    b.Property<string>("type")
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(15);

                    b.HasKey("id");

                    b.ToTable("Organ");
                });

            modelBuilder.Entity("Models.OrganRole", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<long>("create");

                    // OrganRole caps "organ" at 30 characters, but Permission, User and Logs allow
                    // 50 for a column with the same name. A 40-character value fits those tables
                    // but not this one.
                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(30);

                    b.Property<string>("role")
                        .IsRequired()
                        .HasMaxLength(50);

                    // "sid" here allows 100 characters, against 50 on Account, Permission, Logs
                    // and User.
                    b.Property<string>("sid")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(15);

                    b.HasKey("id");

                    b.ToTable("OrganRole");
                });

            modelBuilder.Entity("Models.Permission", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    // Permission has four required strings: "code", "organ", "sid" and "wkey".
                    // Only "state", a non-nullable int, and the generated key complete the row.
                    b.Property<string>("code")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("sid")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<int>("state");

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(15);

                    b.HasKey("id");

                    b.ToTable("Permission");
                });

            modelBuilder.Entity("Models.Roles", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("code")
                        .IsRequired()
                        .HasMaxLength(30);

                    b.Property<long>("create");

                    b.Property<string>("name")
                        .IsRequired()
                        .HasMaxLength(50);

                    // At 4000 characters, "permission" is the longest column in the model, and it
                    // is required.
                    b.Property<string>("permission")
                        .IsRequired()
                        .HasMaxLength(4000);

                    b.Property<int>("type");

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(15);

                    b.HasKey("id");

                    b.ToTable("Roles");
                });

            modelBuilder.Entity("Models.Setting", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("description")
                        .HasMaxLength(500);

                    // In Setting, only "wkey" is required. "key" and "value" may both be null, and
                    // no unique index is declared on "key", so the schema alone allows duplicate
                    // keys.
                    b.Property<string>("key")
                        .HasMaxLength(100);

                    // The 512-character limit on "value" is the only length on this list that is
                    // not a multiple of 10 or 50, so keep it exact when comparing migrations.
                    b.Property<string>("value")
                        .HasMaxLength(512);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(15);

                    b.HasKey("id");

                    b.ToTable("Setting");
                });

            modelBuilder.Entity("Models.User", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    // User allows 150 characters for "avatar" and 250 for "sessionkey". These are
                    // its widest columns after "remark", which allows 500.
                    b.Property<string>("avatar")
                        .HasMaxLength(150);

                    b.Property<long>("create");

                    // "loginlast" is a non-nullable long, so a User row always stores a number
                    // here even before any login. Its value comes from the application.
                    b.Property<long>("loginlast");

                    b.Property<string>("mobile")
                        .HasMaxLength(30);

                    b.Property<string>("name")
                        .HasMaxLength(30);

                    b.Property<string>("organ")
                        .HasMaxLength(50);

                    b.Property<string>("password")
                        .HasMaxLength(50);

                    b.Property<string>("randpwd")
                        .HasMaxLength(50);

                    b.Property<string>("remark")
                        .HasMaxLength(500);

                    b.Property<string>("sessionkey")
                        .HasMaxLength(250);

                    // In User, "sid" and "wkey" are the only required strings. "mobile", "name",
                    // "organ", "password" and the other strings may all be null.
                    b.Property<string>("sid")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(15);

                    b.Property<string>("wxopenid")
                        .HasMaxLength(50);

                    b.HasKey("id");

                    // This ToTable call is the last mapping, so this table completes the model
                    // that the next migration is compared against.
                    b.ToTable("User");
                });
        }
    }
}
