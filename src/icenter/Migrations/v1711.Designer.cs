using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Models;

namespace icenter.Migrations
{
    [DbContext(typeof(MyContext))]
    [Migration("20180108105440_v1711")]
    partial class v1711
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn)
                .HasAnnotation("ProductVersion", "2.0.1-rtm-125");

            modelBuilder.Entity("Models.Account", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("account")
                        .HasMaxLength(30);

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

                    b.Property<string>("sid")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<int>("state");

                    b.Property<string>("tel")
                        .HasMaxLength(30);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(15);

                    b.Property<string>("wxopenid")
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("Account");
                });

            modelBuilder.Entity("Models.App", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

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

                    b.Property<string>("organ")
                        .IsRequired()
                        .HasMaxLength(30);

                    b.Property<string>("role")
                        .IsRequired()
                        .HasMaxLength(50);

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

                    b.Property<string>("key")
                        .HasMaxLength(100);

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

                    b.Property<string>("avatar")
                        .HasMaxLength(150);

                    b.Property<long>("create");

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

                    b.Property<string>("sid")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(15);

                    b.Property<string>("wxopenid")
                        .HasMaxLength(50);

                    b.HasKey("id");

                    b.ToTable("User");
                });
        }
    }
}
