#pragma warning disable 1591

namespace WelvoTor.CrewNerd {
	
	
	/// <summary>
	///  Helper class to hold fields and access resources.
	///  Designer-generated code, do not modify
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "12.2.8.165")]
	public partial class Resource {
		
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public Resource() {
		}
		
		public partial class Attribute {
			
			// aapt resource value: 0x7f010000
			public const int minTextSize = 2130771968;
			
			static Attribute() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}
		
		public partial class Drawable {
			
			// aapt resource value: 0x7f020000
			public const int crewnerdicon = 2130837504;
			
			// aapt resource value: 0x7f020001
			public const int favicon = 2130837505;
			
			// aapt resource value: 0x7f020002
			public const int ic_dialog_alert = 2130837506;
			
			// aapt resource value: 0x7f020003
			public const int icon = 2130837507;
			
			// aapt resource value: 0x7f020004
			public const int questionicon = 2130837508;
			
			// aapt resource value: 0x7f020005
			public const int recording_1_black = 2130837509;
			
			// aapt resource value: 0x7f020006
			public const int recording_1_white = 2130837510;
			
			// aapt resource value: 0x7f020007
			public const int recording_2_black = 2130837511;
			
			// aapt resource value: 0x7f020008
			public const int recording_2_white = 2130837512;
			
			// aapt resource value: 0x7f020009
			public const int recording_3_black = 2130837513;
			
			// aapt resource value: 0x7f02000a
			public const int recording_3_white = 2130837514;
			
			// aapt resource value: 0x7f02000b
			public const int recording_4_black = 2130837515;
			
			// aapt resource value: 0x7f02000c
			public const int recording_4_white = 2130837516;
			
			// aapt resource value: 0x7f02000d
			public const int recording_5_black = 2130837517;
			
			// aapt resource value: 0x7f02000e
			public const int recording_5_white = 2130837518;
			
			// aapt resource value: 0x7f02000f
			public const int recording_gold = 2130837519;
			
			// aapt resource value: 0x7f020010
			public const int recording_gold_white = 2130837520;
			
			static Drawable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable() {
			}
		}
		
		public partial class Id {
			
			// aapt resource value: 0x7f030000
			public const int Athletes = 2130903040;
			
			// aapt resource value: 0x7f030001
			public const int BoatName = 2130903041;
			
			// aapt resource value: 0x7f030002
			public const int btnAddDistanceInterval = 2130903042;
			
			// aapt resource value: 0x7f030003
			public const int btnAddStrokesInterval = 2130903043;
			
			// aapt resource value: 0x7f030004
			public const int btnAddTimeInterval = 2130903044;
			
			// aapt resource value: 0x7f030005
			public const int btnCopy = 2130903045;
			
			// aapt resource value: 0x7f030006
			public const int btnEvaluate = 2130903046;
			
			// aapt resource value: 0x7f030007
			public const int btnLoadCourses = 2130903047;
			
			// aapt resource value: 0x7f030008
			public const int btnSave = 2130903048;
			
			// aapt resource value: 0x7f030009
			public const int btnStartExport = 2130903049;
			
			// aapt resource value: 0x7f03000a
			public const int btnSubscribeAnnual = 2130903050;
			
			// aapt resource value: 0x7f03000b
			public const int btnSubscribeLifetime = 2130903051;
			
			// aapt resource value: 0x7f03000c
			public const int btnSubscribeMonthly = 2130903052;
			
			// aapt resource value: 0x7f03000d
			public const int button_skip = 2130903053;
			
			// aapt resource value: 0x7f03000e
			public const int button_start = 2130903054;
			
			// aapt resource value: 0x7f03000f
			public const int buttonDelete = 2130903055;
			
			// aapt resource value: 0x7f030010
			public const int buttonExportPractice = 2130903056;
			
			// aapt resource value: 0x7f030011
			public const int buttonInfo = 2130903057;
			
			// aapt resource value: 0x7f030012
			public const int buttonScan = 2130903058;
			
			// aapt resource value: 0x7f030013
			public const int center = 2130903059;
			
			// aapt resource value: 0x7f030014
			public const int checkboxFormatCsv = 2130903060;
			
			// aapt resource value: 0x7f030015
			public const int checkboxFormatDetailCsv = 2130903061;
			
			// aapt resource value: 0x7f030016
			public const int checkboxFormatGpx = 2130903062;
			
			// aapt resource value: 0x7f030017
			public const int checkboxFormatKml = 2130903063;
			
			// aapt resource value: 0x7f030018
			public const int checkboxFormatTcx = 2130903064;
			
			// aapt resource value: 0x7f030019
			public const int concept2Button = 2130903065;
			
			// aapt resource value: 0x7f03001a
			public const int createCustomWorkoutButton = 2130903066;
			
			// aapt resource value: 0x7f03001b
			public const int createDistanceIntervalButton = 2130903067;
			
			// aapt resource value: 0x7f03001c
			public const int createStrokeIntervalButton = 2130903068;
			
			// aapt resource value: 0x7f03001d
			public const int createTimeIntervalButton = 2130903069;
			
			// aapt resource value: 0x7f03001e
			public const int Date = 2130903070;
			
			// aapt resource value: 0x7f03001f
			public const int DateTimeLine = 2130903071;
			
			// aapt resource value: 0x7f030020
			public const int durationLayout = 2130903072;
			
			// aapt resource value: 0x7f030021
			public const int elapsedTime = 2130903073;
			
			// aapt resource value: 0x7f030022
			public const int EndTime = 2130903074;
			
			// aapt resource value: 0x7f030023
			public const int imageView_import = 2130903075;
			
			// aapt resource value: 0x7f030024
			public const int labelActivated = 2130903076;
			
			// aapt resource value: 0x7f030025
			public const int LabelAthletes = 2130903077;
			
			// aapt resource value: 0x7f030026
			public const int LabelDateTime = 2130903078;
			
			// aapt resource value: 0x7f030027
			public const int LabelDescription = 2130903079;
			
			// aapt resource value: 0x7f030028
			public const int LabelNotes = 2130903080;
			
			// aapt resource value: 0x7f030029
			public const int left = 2130903081;
			
			// aapt resource value: 0x7f03002a
			public const int leftGpsImage = 2130903082;
			
			// aapt resource value: 0x7f03002b
			public const int list = 2130903083;
			
			// aapt resource value: 0x7f03002c
			public const int listDevices = 2130903084;
			
			// aapt resource value: 0x7f03002d
			public const int listIntervals = 2130903085;
			
			// aapt resource value: 0x7f03002e
			public const int ListView = 2130903086;
			
			// aapt resource value: 0x7f03002f
			public const int listWorkouts = 2130903087;
			
			// aapt resource value: 0x7f030030
			public const int lstCourses = 2130903088;
			
			// aapt resource value: 0x7f030031
			public const int map_container = 2130903089;
			
			// aapt resource value: 0x7f030032
			public const int Notes = 2130903090;
			
			// aapt resource value: 0x7f030033
			public const int NotesLine = 2130903091;
			
			// aapt resource value: 0x7f030034
			public const int numberPicker_left = 2130903092;
			
			// aapt resource value: 0x7f030035
			public const int numberPicker_right = 2130903093;
			
			// aapt resource value: 0x7f030036
			public const int OverallDistance = 2130903094;
			
			// aapt resource value: 0x7f030037
			public const int OverallDistanceUnits = 2130903095;
			
			// aapt resource value: 0x7f030038
			public const int pager = 2130903096;
			
			// aapt resource value: 0x7f030039
			public const int pickerDigit1 = 2130903097;
			
			// aapt resource value: 0x7f03003a
			public const int pickerDigit2 = 2130903098;
			
			// aapt resource value: 0x7f03003b
			public const int pickerDigit3 = 2130903099;
			
			// aapt resource value: 0x7f03003c
			public const int pickerDigit4 = 2130903100;
			
			// aapt resource value: 0x7f03003d
			public const int pickerDigit5 = 2130903101;
			
			// aapt resource value: 0x7f03003e
			public const int pickerMinutes = 2130903102;
			
			// aapt resource value: 0x7f03003f
			public const int pickerRestMinutes = 2130903103;
			
			// aapt resource value: 0x7f030040
			public const int pickerRestSeconds = 2130903104;
			
			// aapt resource value: 0x7f030041
			public const int pickerSeconds = 2130903105;
			
			// aapt resource value: 0x7f030042
			public const int pickerWorkMinutes = 2130903106;
			
			// aapt resource value: 0x7f030043
			public const int pickerWorkSeconds = 2130903107;
			
			// aapt resource value: 0x7f030044
			public const int radioButton_double = 2130903108;
			
			// aapt resource value: 0x7f030045
			public const int radioButton_single = 2130903109;
			
			// aapt resource value: 0x7f030046
			public const int rbDuration = 2130903110;
			
			// aapt resource value: 0x7f030047
			public const int rbRest = 2130903111;
			
			// aapt resource value: 0x7f030048
			public const int restLayout = 2130903112;
			
			// aapt resource value: 0x7f030049
			public const int restTimeLayout = 2130903113;
			
			// aapt resource value: 0x7f03004a
			public const int right = 2130903114;
			
			// aapt resource value: 0x7f03004b
			public const int rootViewForSubscription = 2130903115;
			
			// aapt resource value: 0x7f03004c
			public const int singleDistanceButton = 2130903116;
			
			// aapt resource value: 0x7f03004d
			public const int singleTimeButton = 2130903117;
			
			// aapt resource value: 0x7f03004e
			public const int sportlyzerButton = 2130903118;
			
			// aapt resource value: 0x7f03004f
			public const int StartTime = 2130903119;
			
			// aapt resource value: 0x7f030050
			public const int stravaButton = 2130903120;
			
			// aapt resource value: 0x7f030051
			public const int Subtitle = 2130903121;
			
			// aapt resource value: 0x7f030052
			public const int tablelayout_main = 2130903122;
			
			// aapt resource value: 0x7f030053
			public const int tableRow1 = 2130903123;
			
			// aapt resource value: 0x7f030054
			public const int tableRow2 = 2130903124;
			
			// aapt resource value: 0x7f030055
			public const int tableRow3 = 2130903125;
			
			// aapt resource value: 0x7f030056
			public const int tableRow4 = 2130903126;
			
			// aapt resource value: 0x7f030057
			public const int tableRow5 = 2130903127;
			
			// aapt resource value: 0x7f030058
			public const int tbName = 2130903128;
			
			// aapt resource value: 0x7f030059
			public const int text1 = 2130903129;
			
			// aapt resource value: 0x7f03005a
			public const int text_touch_overlay = 2130903130;
			
			// aapt resource value: 0x7f03005b
			public const int textAvgHR = 2130903131;
			
			// aapt resource value: 0x7f03005c
			public const int textAvgHRLabel = 2130903132;
			
			// aapt resource value: 0x7f03005d
			public const int textAvgStrokeRate = 2130903133;
			
			// aapt resource value: 0x7f03005e
			public const int textDeviceAddress = 2130903134;
			
			// aapt resource value: 0x7f03005f
			public const int textDeviceName = 2130903135;
			
			// aapt resource value: 0x7f030060
			public const int textDeviceStatus = 2130903136;
			
			// aapt resource value: 0x7f030061
			public const int textDistance = 2130903137;
			
			// aapt resource value: 0x7f030062
			public const int textDistanceLabel = 2130903138;
			
			// aapt resource value: 0x7f030063
			public const int textDistanceUnits = 2130903139;
			
			// aapt resource value: 0x7f030064
			public const int textDurationType = 2130903140;
			
			// aapt resource value: 0x7f030065
			public const int textDurationTypeLabel = 2130903141;
			
			// aapt resource value: 0x7f030066
			public const int textMaxHR = 2130903142;
			
			// aapt resource value: 0x7f030067
			public const int textMaxStrokeRate = 2130903143;
			
			// aapt resource value: 0x7f030068
			public const int textOrder = 2130903144;
			
			// aapt resource value: 0x7f030069
			public const int textOrderLabel = 2130903145;
			
			// aapt resource value: 0x7f03006a
			public const int textStrokeCount = 2130903146;
			
			// aapt resource value: 0x7f03006b
			public const int textStrokeCountLabel = 2130903147;
			
			// aapt resource value: 0x7f03006c
			public const int textVelocity = 2130903148;
			
			// aapt resource value: 0x7f03006d
			public const int textVelocityLabel = 2130903149;
			
			// aapt resource value: 0x7f03006e
			public const int textVelocityUnits = 2130903150;
			
			// aapt resource value: 0x7f03006f
			public const int textVersion = 2130903151;
			
			// aapt resource value: 0x7f030070
			public const int textView_title = 2130903152;
			
			// aapt resource value: 0x7f030071
			public const int textViewHelp = 2130903153;
			
			// aapt resource value: 0x7f030072
			public const int Title = 2130903154;
			
			// aapt resource value: 0x7f030073
			public const int titleBar = 2130903155;
			
			// aapt resource value: 0x7f030074
			public const int titleTextView = 2130903156;
			
			// aapt resource value: 0x7f030075
			public const int toAllFilesButton = 2130903157;
			
			// aapt resource value: 0x7f030076
			public const int toCsvButton = 2130903158;
			
			// aapt resource value: 0x7f030077
			public const int toGpxButton = 2130903159;
			
			// aapt resource value: 0x7f030078
			public const int toKmlButton = 2130903160;
			
			// aapt resource value: 0x7f030079
			public const int toTcxButton = 2130903161;
			
			// aapt resource value: 0x7f03007a
			public const int toTitleTextView = 2130903162;
			
			// aapt resource value: 0x7f03007b
			public const int trainingPeaksButton = 2130903163;
			
			// aapt resource value: 0x7f03007c
			public const int tvDecimal = 2130903164;
			
			// aapt resource value: 0x7f03007d
			public const int tvDurationTitle = 2130903165;
			
			// aapt resource value: 0x7f03007e
			public const int tvUnits = 2130903166;
			
			// aapt resource value: 0x7f03007f
			public const int txtError = 2130903167;
			
			// aapt resource value: 0x7f030080
			public const int txtErrorMessage = 2130903168;
			
			// aapt resource value: 0x7f030081
			public const int workoutList = 2130903169;
			
			// aapt resource value: 0x7f030082
			public const int workoutName = 2130903170;
			
			// aapt resource value: 0x7f030083
			public const int listPractices = 2130903171;
			
			static Id() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Id() {
			}
		}
		
		public partial class Layout {
			
			// aapt resource value: 0x7f040000
			public const int BleSettingsLayout = 2130968576;
			
			// aapt resource value: 0x7f040001
			public const int CoursesListError = 2130968577;
			
			// aapt resource value: 0x7f040002
			public const int CoursesListHeader = 2130968578;
			
			// aapt resource value: 0x7f040003
			public const int CoursesListView = 2130968579;
			
			// aapt resource value: 0x7f040004
			public const int DataCell = 2130968580;
			
			// aapt resource value: 0x7f040005
			public const int DataCellDivider = 2130968581;
			
			// aapt resource value: 0x7f040006
			public const int export_menu = 2130968582;
			
			// aapt resource value: 0x7f040007
			public const int ExportPracticePage = 2130968583;
			
			// aapt resource value: 0x7f040008
			public const int interval_edit = 2130968584;
			
			// aapt resource value: 0x7f040009
			public const int interval_edit_custom = 2130968585;
			
			// aapt resource value: 0x7f04000a
			public const int interval_edit_single_distance = 2130968586;
			
			// aapt resource value: 0x7f04000b
			public const int interval_edit_single_time = 2130968587;
			
			// aapt resource value: 0x7f04000c
			public const int LayIntervalRow = 2130968588;
			
			// aapt resource value: 0x7f04000d
			public const int list = 2130968589;
			
			// aapt resource value: 0x7f04000e
			public const int Main = 2130968590;
			
			// aapt resource value: 0x7f04000f
			public const int MapView = 2130968591;
			
			// aapt resource value: 0x7f040010
			public const int PracticeActivity = 2130968592;
			
			// aapt resource value: 0x7f040011
			public const int PracticeEditBlock = 2130968593;
			
			// aapt resource value: 0x7f040012
			public const int PracticeNotesBlock = 2130968594;
			
			// aapt resource value: 0x7f040013
			public const int rounded_listview_item = 2130968595;
			
			// aapt resource value: 0x7f040014
			public const int select_workouts = 2130968596;
			
			// aapt resource value: 0x7f040015
			public const int SelectWorkoutTypeActivity = 2130968597;
			
			// aapt resource value: 0x7f040016
			public const int Subscription = 2130968598;
			
			// aapt resource value: 0x7f040017
			public const int VaakaSettingsActivity = 2130968599;
			
			// aapt resource value: 0x7f040018
			public const int view_horizontal_rule = 2130968600;
			
			// aapt resource value: 0x7f040019
			public const int view_main_rows_fragment = 2130968601;
			
			// aapt resource value: 0x7f04001a
			public const int view_rowconfig = 2130968602;
			
			// aapt resource value: 0x7f04001b
			public const int WorkoutsListItem = 2130968603;
			
			// aapt resource value: 0x7f04001c
			public const int WorkoutsTab = 2130968604;
			
			// aapt resource value: 0x7f04001d
			public const int HistoryTab = 2130968605;
			
			// aapt resource value: 0x7f04001e
			public const int IntervalsActivity = 2130968606;
			
			static Layout() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Layout() {
			}
		}
		
		public partial class Raw {
			
			// aapt resource value: 0x7f050000
			public const int stop = 2131034112;
			
			// aapt resource value: 0x7f050001
			public const int warning = 2131034113;
			
			static Raw() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Raw() {
			}
		}
		
		public partial class Styleable {
			
			// aapt resource value: { 0x7f010000 }
			public static int[] AutoResizeTextView = new int[] {
					2130771968};
			
			// aapt resource value: 0
			public const int AutoResizeTextView_minTextSize = 0;
			
			static Styleable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Styleable() {
			}
		}
	}
}
#pragma warning restore 1591
