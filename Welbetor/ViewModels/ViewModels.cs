/*
 * Declares thirteen empty classes that serve only as type names; none has members.
 */
namespace Welbetor.ViewModels;

// The view models the program registers.

public class ApiCrawlsForm;

public class ApiProjectsForm;

public class ApiResourcesForm;

public class SearchForm;

public class FeedbackForm;

public class LicenseValidationForm;

public class AddProjectSettingsHeaderForm;

public class AddProjectSettingsDisallowForm;

public class Menu;

public class News;

public class Projects;

public class Crawl;

public class Search;
